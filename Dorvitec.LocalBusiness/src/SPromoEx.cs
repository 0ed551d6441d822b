/*
 * Holds the SQLite schema for promotion data as String.Format templates, along with the plain
 * table names and two enums of promotion codes. A caller formats any template with the same three
 * arguments and runs the resulting CREATE statement, so one call pattern builds either the working
 * tables or prefixed copies of them. SPromoEx holds the header columns of a promotion identified
 * by SPromoID. Every other table except SPromoExType and SPromoEx24GoodsCondition starts with an
 * SPromoID column that ties its rows to a promotion. No table declares a key, constraint or index,
 * so SQLite gives each row an implicit rowid and accepts duplicate SPromoID rows.
 */
namespace Dorvitec.LocalBusiness
{
    using System.Data.SQLite;

    using Torvoza.Core;

    public partial class SPromoEx
    {
        /// <summary>
        /// Template for String.Format with three slots: {0} goes after CREATE (for example TEMP or
        /// empty), {1} prefixes the table name inside its quotes (for example "tmp_" or empty), and
        /// {2} sits before the name (for example IF NOT EXISTS or empty). Every constant in this
        /// class uses the same slot order, so callers can format any of them with one set of
        /// arguments.
        /// </summary>
        public const string SPromoExTable = @"CREATE {0} TABLE {2} '{1}SPromoEx' (
            'SPromoID' VARCHAR COLLATE NOCASE,'SPromo_Date' DATE,'Manual_ID' VARCHAR COLLATE NOCASE,'SPromoTypeID' INTEGER,
            'Description' VARCHAR COLLATE NOCASE,'TakeEffectDate' DATE,'LapseDate' DATE,'Operator' VARCHAR COLLATE NOCASE,
            'Input_Date' DATE,'ModifyOperator' VARCHAR COLLATE NOCASE,'ModifyDate' DATE,
            'Posted' INTEGER,'PostedDate' DATE,'PostUser' VARCHAR COLLATE NOCASE,
            'Executed' INTEGER,'ExecutedDate' DATE,'Cancel' INTEGER,'CancelDate' DATE,'CancelUser' VARCHAR,
            'Remark' VARCHAR COLLATE NOCASE,'ChannelID' VARCHAR COLLATE NOCASE,'BalanceDiscount' NUMERIC,'UpdateTimestamp' BINARY(8),'Priority' INTEGER
            , '_UpdateTimestamp' REAL
        )";
        
        /// <summary>
        /// In the header template above, SQLite's affinity rules give the DATE columns NUMERIC
        /// affinity and BINARY(8) NUMERIC affinity as well, because BINARY contains none of INT,
        /// CHAR, TEXT, BLOB or REAL. A date written as '2020-01-05' stays text, and the length in
        /// BINARY(8) is not enforced. As an example of formatting, empty strings for all three
        /// slots yield CREATE  TABLE  'SPromoExCustomer' (; SQLite accepts the doubled spaces and
        /// reads the single-quoted name as an identifier.
        /// </summary>
        public const string SPromoExCustomerTable = @"CREATE {0} TABLE {2} '{1}SPromoExCustomer' (
            'SPromoID' VARCHAR COLLATE NOCASE,'GroupID' INTEGER,'FieldName' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE
        )";
        
        /// <summary>
        /// Value has TEXT affinity from VARCHAR, so a number bound here is stored as text, for
        /// example 3 becomes '3', and a reader must convert it back.
        /// </summary>
        public const string SPromoExPropTable = @"CREATE {0} TABLE {2} '{1}SPromoExProp' (
            'SPromoID' VARCHAR COLLATE NOCASE,'Name' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE
        )";

        /// <summary>
        /// This table has the same SPromoID, GroupID, FieldName and Value shape as
        /// SPromoExCustomer, SPromoExGoodsContent and SPromoExVip, with one field/value pair per
        /// row.
        /// </summary>
        public const string SPromoExGoodsConditionTable = @"CREATE {0} TABLE {2} '{1}SPromoExGoodsCondition' (
            'SPromoID' VARCHAR COLLATE NOCASE,'GroupID' INTEGER,'FieldName' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE
        )";

        public const string SPromoExGoodsContentTable = @"CREATE {0} TABLE {2} '{1}SPromoExGoodsContent' (
            'SPromoID' VARCHAR COLLATE NOCASE,'GroupID' INTEGER,'FieldName' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE
        )";
                
        /// <summary>
        /// SPromoExYear, SPromoExMonth, SPromoExDay and SPromoExWeek each hold one INTEGER per row,
        /// so a promotion with several allowed values has several rows sharing its SPromoID.
        /// </summary>
        public const string SPromoExYearTable = @"CREATE {0} TABLE {2} '{1}SPromoExYear' (
            'SPromoID' VARCHAR COLLATE NOCASE,'Year' INTEGER
        )";

        public const string SPromoExMonthTable = @"CREATE {0} TABLE {2} '{1}SPromoExMonth' (
            'SPromoID' VARCHAR COLLATE NOCASE,'Month' INTEGER
        )";

        public const string SPromoExDayTable = @"CREATE {0} TABLE {2} '{1}SPromoExDay' (
            'SPromoID' VARCHAR COLLATE NOCASE,'Day' INTEGER
        )";

        public const string SPromoExWeekTable = @"CREATE {0} TABLE {2} '{1}SPromoExWeek' (
            'SPromoID' VARCHAR COLLATE NOCASE,'Week' INTEGER
        )";

        /// <summary>
        /// StartTime and EndTime are text, so comparisons between them are by string order, not by
        /// time: '9:00' sorts after '10:00' unless the hours are zero-padded as '09:00'.
        /// </summary>
        public const string SPromoExTimeTable = @"CREATE {0} TABLE {2} '{1}SPromoExTime' (
            'SPromoID' VARCHAR COLLATE NOCASE,'StartTime' VARCHAR COLLATE NOCASE,'EndTime' VARCHAR COLLATE NOCASE
        )";

        /// <summary>
        /// NUMERIC affinity stores a lossless value as an integer, so a Surcharge of 5.0 reads back
        /// as Int64 5 while 2.5 reads back as a Double; readers should convert rather than cast.
        /// </summary>
        public const string SPromoExSpType1Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType1' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionQuantity' INTEGER,'Surcharge' NUMERIC,'SPromoQuantity' INTEGER
        )";

        /// <summary>
        /// SPromoID here has no COLLATE NOCASE and so keeps BINARY collation. In SQLite the left
        /// column's collation decides a comparison, so SpType2.SPromoID = 'ABC' does not match
        /// 'abc', while SPromoEx.SPromoID = SpType2.SPromoID compares without case. SpType5, 8, 9,
        /// 12, 16, 26 and 27 share this.
        /// </summary>
        public const string SPromoExSpType2Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType2' (
            'SPromoID' VARCHAR,'ConditionQuantity' INTEGER,'Surcharge' NUMERIC,'Discount' NUMERIC
        )";

        /// <summary>
        /// The threshold tables from SpType3 onward name their condition ConditionAmount, with
        /// NUMERIC affinity, where SpType1 and SpType2 use an INTEGER ConditionQuantity.
        /// </summary>
        public const string SPromoExSpType3Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType3' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionAmount' NUMERIC,'Surcharge' NUMERIC,'SPromoQuantity' INTEGER
        )";

        public const string SPromoExSpType4Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType4' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionAmount' NUMERIC,'Surcharge' NUMERIC,'SPromoAmount' NUMERIC
        )";

        public const string SPromoExSpType5Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType5' (
            'SPromoID' VARCHAR,'ConditionAmount' NUMERIC,'Surcharge' NUMERIC,'Discount' NUMERIC
        )";

        public const string SPromoExSpType6Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType6' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionAmount' NUMERIC,'Surcharge' NUMERIC,'SPromoAmount' NUMERIC
        )";

        /// <summary>
        /// Each row names one Goods_No within a GroupID and carries the IsDiscount, Discount and
        /// UnitPrice trio that SpType26 and SpType27 also use, where those two narrow the key by
        /// ColorID, or by Long, ColorID and Size.
        /// </summary>
        public const string SPromoExSpType7Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType7' (
            'SPromoID' VARCHAR COLLATE NOCASE,'GroupID' INTEGER,'Goods_No' VARCHAR COLLATE NOCASE,'IsDiscount' INTEGER,'Discount' NUMERIC,'UnitPrice' NUMERIC
        )";

        public const string SPromoExSpType8Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType8' (
            'SPromoID' VARCHAR,'ConditionQuantity' INTEGER,'Surcharge' NUMERIC,'Price' NUMERIC
        )";

        public const string SPromoExSpType9Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType9' (
            'SPromoID' VARCHAR,'ConditionQuantity' INTEGER,'Surcharge' NUMERIC,'Discount' NUMERIC,'Amount' NUMERIC
        )";

        /// <summary>
        /// Each row ties a promotion to one PaymentID, so a promotion that lists several payment
        /// IDs has several rows.
        /// </summary>
        public const string SPromoExSpType11Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType11' (
            'SPromoID' VARCHAR COLLATE NOCASE,'PaymentID' VARCHAR COLLATE NOCASE,'Discount' NUMERIC
        )";

        public const string SPromoExSpType12Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType12' (
            'SPromoID' VARCHAR,'VipGrade' VARCHAR,'IntegralAmount' NUMERIC,'Goods_No' VARCHAR,'Surcharge' NUMERIC
        )";

        public const string SPromoExSpType13Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType13' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionAmount' NUMERIC,'Surcharge' NUMERIC,'Discount' NUMERIC
        )";

        public const string SPromoExSpType14Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType14' (
            'SPromoID' VARCHAR COLLATE NOCASE,'TokenCoilID' VARCHAR COLLATE NOCASE
        )";

        /// <summary>
        /// No CHECK constraint keeps MinAmount at or below MaxAmount, so any ordering between the
        /// two must be kept by the code that writes these rows.
        /// </summary>
        public const string SPromoExSpType15Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType15' (
            'SPromoID' VARCHAR COLLATE NOCASE,'VipGrade' VARCHAR COLLATE NOCASE,'MinAmount' NUMERIC,'MaxAmount' NUMERIC,'Discount' NUMERIC,'IntegralAmount' NUMERIC
        )";

        public const string SPromoExSpType16Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType16' (
            'SPromoID' VARCHAR,'VipGrade' VARCHAR,'Multiple' NUMERIC
        )";

        public const string SPromoExSpType17Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType17' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionAmount' NUMERIC,'Surcharge' NUMERIC,'IsTakeEffect' INTEGER,'IsIntegral' INTEGER
            ,'VipGrade' VARCHAR COLLATE NOCASE,'EffectState' INTEGER,'WhetherTheDiscount' NUMERIC
        )";
        
        public const string SPromoExSpType18Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType18' (
            'SPromoID' VARCHAR COLLATE NOCASE,'PaymentID' VARCHAR COLLATE NOCASE
        )";

        /// <summary>
        /// The three text columns hold condition strings whose names pair them with
        /// SPromoExCustomer, SPromoExGoodsCondition and SPromoExGoodsContent; the schema keeps them
        /// in step with nothing.
        /// </summary>
        public const string SPromoExWhereTable = @"CREATE {0} TABLE {2} '{1}SPromoExWhere' (
            'SPromoID' VARCHAR COLLATE NOCASE,'CustomerWhere' VARCHAR COLLATE NOCASE,'GoodsConditionWhere' VARCHAR COLLATE NOCASE,'GoodsContentWhere' VARCHAR COLLATE NOCASE
        )";
        
        /// <summary>
        /// This table is the only one without SPromoID; it maps a type number to a name. SQLite has
        /// no boolean type, so IsDisable holds an integer such as 0 or 1.
        /// </summary>
        public const string SPromoExTypeTable = @"CREATE {0} TABLE {2} '{1}SPromoExType' (
            'SPromoTypeID' INTEGER,'SPromoType' VARCHAR COLLATE NOCASE,'IsDisable' INTEGER
        )";

        public const string SPromoExSpType19Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType19' (
            'SPromoID' VARCHAR COLLATE NOCASE,'VipGrade' VARCHAR COLLATE NOCASE,'DiscountUpLimit' NUMERIC,'DiscountDownLimit' NUMERIC,'Discount' NUMERIC,'DiscountAmount' NUMERIC,'Integral' NUMERIC
        )";

        /// <summary>
        /// SQLite does not enforce the length in VARCHAR(50), so a VipGrade longer than 50
        /// characters is stored whole.
        /// </summary>
        public const string SPromoExSpType20Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType20' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionQuantity' INTEGER,'Surcharge' NUMERIC,'Discount' NUMERIC,'VipGrade' VARCHAR(50) COLLATE NOCASE
        )";

        public const string SPromoExSpType21Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType21' (
            'SPromoID' VARCHAR COLLATE NOCASE,'VipGrade' VARCHAR COLLATE NOCASE,'PaymentID' VARCHAR COLLATE NOCASE,
            'BackMoneyScale' NUMERIC,'MinMoney' NUMERIC,'MaxMoney' NUMERIC,'BackMoney' NUMERIC
        )";

        /// <summary>
        /// INT gets INTEGER affinity, the same as INTEGER, and since ConditionQuantity is not a
        /// primary key it is an ordinary column and not a rowid alias.
        /// </summary>
        public const string SPromoExSpType22Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType22' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionQuantity' INT,'SPromoAmount' NUMERIC
        )";

        public const string SPromoExSpType23Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType23' (
            'SPromoID' VARCHAR COLLATE NOCASE,'VipGrade' VARCHAR COLLATE NOCASE,'IsFirstSale' INT,'Integral' NUMERIC
        )";

        public const string SPromoExSpType24Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType24' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ID' VARCHAR COLLATE NOCASE,'Package' VARCHAR COLLATE NOCASE,'Amount' NUMERIC
        )";

        /// <summary>
        /// This table has no SPromoID column; its ID column matches, by name, the ID column of
        /// SPromoExSpType24, and Quantity sits next to each field/value pair.
        /// </summary>
        public const string SPromoEx24GoodsConditionTable = @"CREATE {0} TABLE {2} '{1}SPromoEx24GoodsCondition' (
            'ID' VARCHAR COLLATE NOCASE,'GroupID' INT,'FieldName' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE, 'Quantity' INT
        )";

        public const string SPromoExSpType25Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType25' (
            'SPromoID' VARCHAR COLLATE NOCASE,'ConditionQuantity' INTEGER,'ContentQuantity' INTEGER,'Surcharge' NUMERIC,'Discount' NUMERIC
        )";

        public const string SPromoExSpType26Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType26' (
            'SPromoID' VARCHAR,'Goods_No' VARCHAR COLLATE NOCASE, 'ColorID' VARCHAR COLLATE NOCASE, 'IsDiscount' INTEGER,'Discount' NUMERIC,'UnitPrice' NUMERIC
        )";

        public const string SPromoExSpType27Table = @"CREATE {0} TABLE {2} '{1}SPromoExSpType27' (
            'SPromoID' VARCHAR,'Goods_No' VARCHAR COLLATE NOCASE,'Long' VARCHAR COLLATE NOCASE, 'ColorID' VARCHAR COLLATE NOCASE,'Size' VARCHAR COLLATE NOCASE, 'IsDiscount' INTEGER,'Discount' NUMERIC,'UnitPrice' NUMERIC
        )";

        /// <summary>
        /// Each row pairs SPromoID with OverlapSPromoID in that order, so a query on SPromoID alone
        /// finds a pair only in the direction it was stored, unless both rows exist.
        /// </summary>
        public const string SPromoExOverlapTable = @"CREATE {0} TABLE {2} '{1}SPromoExOverlap' (
            'SPromoID' VARCHAR COLLATE NOCASE,'OverlapSPromoID' VARCHAR COLLATE NOCASE
        )";

        /// <summary>
        /// This table has the same four-column shape as SPromoExCustomer, with one FieldName/Value
        /// pair per row under a GroupID.
        /// </summary>
        public const string SPromoExVipTable = @"CREATE {0} TABLE {2} '{1}SPromoExVip' (
            'SPromoID' VARCHAR COLLATE NOCASE,'GroupID' INTEGER,'FieldName' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE
        )";
        // Plain names of the tables above; the prefixed staging copies and the DataSet sent by the server use them.
        public const string tableName = "SPromoEx";
        /// <summary>
        /// Each name here must equal the quoted name inside its CREATE template with an empty
        /// prefix; renaming one without the other makes the plain and the prefixed tables differ.
        /// </summary>
        public const string customerTableName = "SPromoExCustomer";
        public const string propTableName = "SPromoExProp";
        public const string goodsConditionTableName = "SPromoExGoodsCondition";
        public const string goodsContentTableName = "SPromoExGoodsContent";
        public const string yearTableName = "SPromoExYear";
        public const string monthTableName = "SPromoExMonth";
        public const string dayTableName = "SPromoExDay";
        public const string weekTableName = "SPromoExWeek";
        public const string timeTableName = "SPromoExTime";
        public const string spType1TableName = "SPromoExSpType1";
        public const string spType2TableName = "SPromoExSpType2";
        public const string spType3TableName = "SPromoExSpType3";
        public const string spType4TableName = "SPromoExSpType4";
        public const string spType5TableName = "SPromoExSpType5";
        public const string spType6TableName = "SPromoExSpType6";
        public const string spType7TableName = "SPromoExSpType7";
        public const string spType8TableName = "SPromoExSpType8";
        public const string spType9TableName = "SPromoExSpType9";
        public const string spType11TableName = "SPromoExSpType11";
        public const string spType12TableName = "SPromoExSpType12";
        public const string spType13TableName = "SPromoExSpType13";
        public const string spType14TableName = "SPromoExSpType14";
        public const string spType15TableName = "SPromoExSpType15";
        public const string spType16TableName = "SPromoExSpType16";
        public const string spType17TableName = "SPromoExSpType17";
        public const string spType18TableName = "SPromoExSpType18";
        public const string spType19TableName = "SPromoExSpType19";
        public const string spType20TableName = "SPromoExSpType20";
        public const string spType21TableName = "SPromoExSpType21";
        public const string spType22TableName = "SPromoExSpType22";
        public const string spType23TableName = "SPromoExSpType23";
        public const string spType24TableName = "SPromoExSpType24";
        public const string spType25TableName = "SPromoExSpType25";
        public const string spType26TableName = "SPromoExSpType26";
        public const string spType27TableName = "SPromoExSpType27";
        /// <summary>
        /// Unlike the others, this name has no SpType part and is spelled SPromoEx24GoodsCondition,
        /// exactly as in its template.
        /// </summary>
        public const string e24GoodsConditionTableName = "SPromoEx24GoodsCondition";
        public const string overlapTableName = "SPromoExOverlap";
        public const string vipTableName = "SPromoExVip";

        /// <summary>
        /// SuitType prop of type 8: 0 = the cheapest N-th goods, 1 = the whole scheme, 2 = all goods,
        /// 3 = one price spread over the listed goods.
        /// </summary>
        public enum SPromoExSuitType { subOncePerGoods = 0, subOncePerRules = 1, subOncePerRulesEx = 2, indGoods = 3 }

        /// <summary>
        /// SPromoTypeID of the promotion types that Exec dispatches; each value is the N of its class SPromoExN.
        /// </summary>
        public enum enumSPromoTabType
        {
            /// <summary>
            /// The values skip 7, 18 and 21. Casting one of those IDs still gives an
            /// enumSPromoTabType, but Enum.IsDefined returns false for it and ToString() returns
            /// the bare number.
            /// </summary>
            每满X送Y = 1, 每件优惠Y = 2, 买X送Y = 3, 买X赠送Y第二件X折 = 4, 每满X送Y红点积分 = 5, 每满X现金支付奖励红点积分 = 6,
            每件优惠Y限定额X = 8, 买X次送Y件 = 9, 买X送Y积分 = 10, 买满X加Y元换购Z = 11, 买X送红点积分 = 12, 满X元送小票兑换券 = 13,
            使用大票兑换小票 = 14, 设置比例折扣 = 15, 买X系列Y项指定特价 = 16, 买指定商品送券 = 17, 两件以上指定价 = 19,
            每件加Y元换购Z = 20, 满X元每Y元送红点积分 = 22, 指定X商品加Y元换购Z = 23, 小票兑换大票 = 24, 买满X元每Y元送Z = 25
        }
    }
}
