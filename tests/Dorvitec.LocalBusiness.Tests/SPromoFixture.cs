using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Dorvitec.LocalBusiness.Tests
{
    /// <summary>
    /// Shared helpers for the promotion tests: promotions in the form the server sends them, the
    /// kinds of promotion as the POS program writes them, and a sale's Detail table as the till
    /// passes it.
    /// </summary>
    public abstract class SPromoFixture : TestDb
    {
        /// <summary>The sale date the promotions are made around (a Wednesday).</summary>
        protected static readonly DateTime Day = new DateTime(2026, 3, 4);

        /// <summary>Every table WriteSPromoEx reads.</summary>
        protected static readonly string[] PromoTables =
        {
            "SPromoEx", "SPromoExCustomer", "SPromoExProp", "SPromoExGoodsCondition", "SPromoExGoodsContent", "SPromoExYear",
            "SPromoExMonth", "SPromoExDay", "SPromoExWeek", "SPromoExTime", "SPromoExSpType1", "SPromoExSpType2", "SPromoExSpType3",
            "SPromoExSpType4", "SPromoExSpType5", "SPromoExSpType6", "SPromoExSpType7", "SPromoExSpType8", "SPromoExSpType9",
            "SPromoExSpType11", "SPromoExSpType12", "SPromoExSpType13", "SPromoExSpType14", "SPromoExSpType15", "SPromoExSpType16",
            "SPromoExSpType17", "SPromoExSpType18", "SPromoExSpType19", "SPromoExSpType20", "SPromoExSpType21", "SPromoExSpType22",
            "SPromoExSpType23", "SPromoExSpType24", "SPromoEx24GoodsCondition", "SPromoExSpType25", "SPromoExSpType26",
            "SPromoExSpType27", "SPromoExOverlap", "SPromoExVip"
        };

        protected const string HeaderColumns = "SPromoID,SPromoTypeID:Int32,Description,TakeEffectDate:DateTime,LapseDate:DateTime,"
            + "Posted:Int32,Cancel:Int32,Priority:Int32,BalanceDiscount:Decimal,_UpdateTimestamp:Int64";

        protected const string DetailColumns = "ID:Int32,GoodsID,lSale,Quantity:Int32,UnitPrice:Decimal,RetailPrice:Decimal,"
            + "RetailPriceUP:Decimal,Discount:Decimal,Amount:Decimal,BalancePrice:Decimal,MarketPlaceDiscount:Decimal,"
            + "SpecPrice:Boolean,StatusDesc,SPromoInfo";

        /// <summary>A header row: posted, not cancelled, in force a month either side of Day.</summary>
        protected static object[] HeaderRow(string id, int type, int priority = 0, long timestamp = 1)
        {
            return new object[] { id, type, "promo " + id, Day.AddMonths(-1), Day.AddMonths(1), 1, 0, priority, 1m, timestamp };
        }

        /// <summary>The header table of one promotion (see HeaderRow).</summary>
        protected static DataTable Header(string id, int type)
        {
            return Table("SPromoEx", HeaderColumns, HeaderRow(id, type));
        }

        /// <summary>Props of one promotion from "Name=Value" pairs; SpDateType=1 (date range) unless given.</summary>
        protected static DataTable Props(string id, params string[] nameValues)
        {
            DataTable dt = Table("SPromoExProp", "SPromoID,Name,Value");
            if (!nameValues.Any(x => x.StartsWith("SpDateType="))) dt.Rows.Add(id, "SpDateType", "1");
            foreach (string nv in nameValues) dt.Rows.Add(id, nv.Split('=')[0], nv.Split('=')[1]);
            return dt;
        }

        /// <summary>
        /// The DataSet WriteSPromoEx reads: all promotion tables, empty except the rows given.
        /// Given tables are matched by name; several tables of one name are merged.
        /// </summary>
        protected static DataSet PromoSet(params DataTable[] given)
        {
            DataSet ds = new DataSet();
            foreach (string name in PromoTables)
            {
                DataTable[] parts = given.Where(t => t.TableName == name).ToArray();
                DataTable dt = parts.Length == 0 ? new DataTable(name) : parts[0].Copy();
                foreach (DataTable part in parts.Skip(1)) dt.Merge(part);
                ds.Tables.Add(dt);
            }
            return ds;
        }

        /// <summary>Stores the given promotion rows as a server sync does.</summary>
        protected static void WritePromo(params DataTable[] given)
        {
            SPromoEx.WriteSPromoEx(PromoSet(given));
        }

        /// <summary>Updates the database, makes type the only kind of promotion and stores promotion id with its props and rule rows.</summary>
        protected static void Promo(string id, int type, string[] props, params DataTable[] rules)
        {
            new GenericBusiness().UpdateDatabase();
            WriteTypes(type);
            WritePromo(rules.Concat(new[] { Header(id, type), Props(id, props) }).ToArray());
        }

        /// <summary>The rule rows (SPromoExSpType{type}) of a promotion type.</summary>
        protected static DataTable Tiers(int type, string columns, params object[][] rows)
        {
            return Table("SPromoExSpType" + type, "SPromoID," + columns, rows);
        }

        /// <summary>Writes the kinds of promotion (SPromoExType) as the POS program writes server tables.</summary>
        protected static void WriteTypes(params int[] typeIDs)
        {
            DataTable dt = Table("SPromoExType", "SPromoTypeID:Int32,SPromoType,IsDisable:Int32,DisplayIndex:Decimal");
            foreach (int id in typeIDs) dt.Rows.Add(id, "type " + id, 0, id);
            new GenericBusiness().WriteTableToDB(dt, "SPromoExType");
        }

        /// <summary>A sale line: ID, goods, quantity and price, at full price, not special-priced.</summary>
        protected static object[] Line(int id, string goods, int qty, decimal price)
        {
            return new object[] { id, goods, "销售", qty, price, price, price, 1m, qty * price, price, 1m, false, "销售", "" };
        }

        /// <summary>A sale's Detail table in the shape the till passes it.</summary>
        protected static DataTable Detail(params object[][] lines)
        {
            return Table("Detail", DetailColumns, lines);
        }

        /// <summary>
        /// Lists the promotions that apply to the sale on Day and applies them (only the given
        /// IDs, when any are given) with 2 discount digits and prices rounded to cents, as the
        /// till does; returns the DataSet Exec returns.
        /// </summary>
        protected static DataSet Apply(DataTable detail, string vip, params string[] ids)
        {
            decimal discount = 0m;
            DataTable list = SPromoEx.GetSPromoExList(Day, "C1", detail, vip);
            foreach (DataRow row in list.Select()) if (ids.Length > 0 && !ids.Contains((string)row["SPromoID"])) row.Delete();
            list.AcceptChanges();
            return SPromoEx.Exec(list, detail, vip, 2, 0, ref discount);
        }

        /// <summary>The Amount of each Detail line, in line order.</summary>
        protected static decimal[] Amounts(DataSet ds)
        {
            return ds.Tables["Detail"].Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Amount"])).ToArray();
        }

        /// <summary>Goods master rows "number,brand,unit price", loaded as the server sends them.</summary>
        protected static void AddGoods(params string[] rows)
        {
            LoadGoods(Table("Goods", "Goods_No,Brand,UnitPrice:Decimal", rows.Select(r => r.Split(','))
                .Select(p => new object[] { p[0], p[1], p.Length > 2 ? (object)decimal.Parse(p[2], CultureInfo.InvariantCulture) : DBNull.Value }).ToArray()));
        }

        /// <summary>A member card with its grade and birth date.</summary>
        protected static void AddVip(string vip, string grade, DateTime birthDate)
        {
            Scalar(string.Format("INSERT INTO CustomerVip (VIP, BegainDate, ExpireDate, Name, VipGrade, BirthDate) VALUES ('{0}', '2020-01-01 00:00:00', '2099-01-01 00:00:00', 'n', '{1}', '{2:yyyy-MM-dd} 00:00:00')", vip, grade, birthDate));
        }
    }
}
