// A short tour of Dorvitec.LocalBusiness as the till uses it: create client.rg beside the program,
// load goods and barcodes as the server sends them, scan a barcode, save a sale ticket and read it back.
using System;
using System.Data;
using Dorvitec.LocalBusiness;

class Program
{
    /// <summary>
    /// Builds a DataTable whose columns are all string columns, because Columns.Add with only a
    /// name gives type string. Each row array lists its values in the order of the comma-split
    /// names. Spaces around commas are not trimmed, so "a, b" would make a column named " b". A row
    /// with more values than columns makes Rows.Add throw.
    /// </summary>
    static DataTable Table(string name, string columns, params object[][] rows)
    {
        var dt = new DataTable(name);
        foreach (string c in columns.Split(',')) dt.Columns.Add(c);
        foreach (object[] r in rows) dt.Rows.Add(r);
        return dt;
    }

    static void Main()
    {
        new GenericBusiness().UpdateDatabase();
        Console.WriteLine("database: " + Common.DataBaseName);

        var goods = new DataSet();
        // Prices go in as text because every column is a string column. Goods_No links the four
        // goods tables, and ColorID "01"/"02" links GoodsColor to DictGoodsColor.
        goods.Tables.Add(Table("Goods", "Goods_No,Goods_Name,Brand,UnitPrice", new object[] { "T100", "T-shirt", "DV", "59" }, new object[] { "J200", "Jeans", "DV", "199" }));
        goods.Tables.Add(Table("GoodsColor", "Goods_No,ColorID", new object[] { "T100", "01" }, new object[] { "J200", "02" }));
        goods.Tables.Add(Table("DictGoodsColor", "Goods_No,ColorID,Color", new object[] { "T100", "01", "White" }, new object[] { "J200", "02", "Blue" }));
        // GoodsLong is handed over with its columns but no rows.
        goods.Tables.Add(Table("GoodsLong", "Goods_No,Long"));
        new GoodsBusiness().WriteGoods(goods);

        var barcodes = new DataSet();
        // Long is an empty string rather than DBNull in both barcode rows.
        barcodes.Tables.Add(Table("Barcode", "Goods_No,ColorID,Long,Size,Barcode", new object[] { "T100", "01", "", "M", "6900001" }, new object[] { "J200", "02", "", "32", "6900002" }));
        new BarcodeBusiness().WriteBarcode(barcodes);

        // Rows[0] throws if the lookup gives no rows. Here 6900002 was written just above, so the
        // row expected is J200, colour 02, size 32.
        DataRow scanned = new BarcodeBusiness().GetBarcode("6900002").Rows[0];
        Console.WriteLine("scanned 6900002: goods {0}, colour {1}, size {2}", scanned["Goods_No"], scanned["ColorID"], scanned["Size"]);

        var checks = new CheckBusiness();
        // A single DateTime feeds both the id request and CheckDate, so the two agree on the
        // moment.
        DateTime now = DateTime.Now;
        // Shop S01 and machine 01 are also written below as the ticket's Customer_ID and
        // MachineID.
        string checkId = checks.GetMaxCheckId("S01", "01", now);
        var ticket = new DataSet();
        // Money 199 matches the single detail line (199 x 1 = 199) and the single cash payment of
        // 199. All three tables carry the same checkId.
        ticket.Tables.Add(Table("LocalCheck", "CheckID,Customer_ID,MachineID,CheckDate,Type,Status,Posted,Money",
            new object[] { checkId, "S01", "01", now.ToString("yyyy-MM-dd HH:mm:ss"), "0", "0", "0", "199" }));
        ticket.Tables.Add(Table("LocalCheckDetail", "CheckID,lSale,Barcode,GoodsId,ColorID,GoodsSize,UnitPrice,Quantity,Amount",
            new object[] { checkId, "销售", "6900002", "J200", "02", "32", "199", "1", "199" }));
        ticket.Tables.Add(Table("LocalPayment", "CheckID,PaymentId,PaymentName,Amount", new object[] { checkId, "01", "Cash", "199" }));
        checks.WriteCheck("", ticket);

        // The ticket is read back by the same checkId, and Rows[0] throws if nothing was saved
        // under it.
        DataRow saved = checks.GetCheck(checkId).Rows[0];
        Console.WriteLine("ticket {0}: shop {1}, money {2}", saved["CheckID"], saved["Customer_ID"], saved["Money"]);
        foreach (DataRow line in checks.GetCheckDetail(checkId).Rows)
            Console.WriteLine("  {0} {1} x{2} = {3}", line["GoodsId"], line["GoodsSize"], line["Quantity"], line["Amount"]);
        foreach (DataRow pay in checks.GetPayment(checkId).Rows)
            Console.WriteLine("  paid {0} {1}", pay["PaymentName"], pay["Amount"]);
    }
}
