/*
 * Defines the schema of a local SQLite database file beside the executable and provides shared
 * helpers for it. Each table schema is a CREATE TABLE format string. Callers fill {0} with a
 * modifier such as TEMP and {1} with a name prefix, and some templates also take {2}, text placed
 * before the quoted name. CreateBaseTables and CreateTable fill these slots with empty strings to
 * build the permanent tables. Every database method gets a factory from NewDbProviderFactory,
 * opens its own connection to DataBaseName and disposes it before returning, so calls share no
 * connection state. The other helpers cover bulk row inserts, partial updates, a rotation-table
 * text cipher, money rounding rules and a price lookup driven by the MarkeyVipPriceType option.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.IO;
using Torvoza.Core;
using System.Data.Common;

namespace Dorvitec.LocalBusiness
{
    ///<summary>
    /// LocalBusiness基础
    ///</summary>
    public class Common
    {
        #region 临时表常量
        /// <summary>
        /// Prefix passed as the {1} argument of the table templates to create working copies beside
        /// the real tables.
        /// </summary>
        public const string TmpTablePre = "jordan_";

        /// <summary>
        /// CREATE modifier ({0}) and name prefix ({1}) of the connection-local staging tables.
        /// </summary>
        public const string DataBaseTempTablePrefix = "TEMP";
        /// <summary>
        /// Holds the same text as PrefixCharacter below. They are separate constants, so changing
        /// one leaves the other as it was.
        /// </summary>
        public const string TablePrefix = "tmp_";
        public const string PrefixCharacter = "tmp_";
        #endregion

        /// <summary>
        /// Database file next to the executable; every connection in this class opens this path.
        /// </summary>
        public static string DataBaseName = Path.GetDirectoryName(Application.ExecutablePath) + @"\client.rg";

        #region 建表常量

        /// <summary>
        /// Table templates: {0} takes a CREATE modifier such as TEMP or an empty string, and {1}
        /// takes a name prefix such as TmpTablePre. Templates with {2} also take text that goes
        /// before the quoted name.
        /// </summary>
        public const string GoodsTable = @"CREATE {0} TABLE '{1}Goods' ('Goods_No' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL ,'Brand' VARCHAR COLLATE NOCASE,'Category' VARCHAR COLLATE NOCASE,'Range' VARCHAR COLLATE NOCASE,'Pattern' VARCHAR COLLATE NOCASE,'Year' VARCHAR COLLATE NOCASE,'Season' VARCHAR COLLATE NOCASE,'Material' VARCHAR COLLATE NOCASE,'Style' VARCHAR COLLATE NOCASE,'Sex' VARCHAR COLLATE NOCASE,'Item' VARCHAR COLLATE NOCASE,'Authorisation' VARCHAR COLLATE NOCASE,'Goods_Name' VARCHAR COLLATE NOCASE,'Size_Class' VARCHAR COLLATE NOCASE,'Unit' VARCHAR COLLATE NOCASE,'NewOld' VARCHAR COLLATE NOCASE,'UnitPrice' NUMERIC,'Picture' VARCHAR COLLATE NOCASE,'Input_Date' DATETIME,'ProducingArea' VARCHAR COLLATE NOCASE,'ExecuteStandard' VARCHAR COLLATE NOCASE,'Material1' VARCHAR COLLATE NOCASE,'Material2' VARCHAR COLLATE NOCASE,'Material3' VARCHAR COLLATE NOCASE,'InsideMaterial' VARCHAR COLLATE NOCASE,'FillMaterial' VARCHAR COLLATE NOCASE,'Reserve1' VARCHAR COLLATE NOCASE,'Reserve2' VARCHAR COLLATE NOCASE,'Reserve3' VARCHAR COLLATE NOCASE,'Reserve4' VARCHAR COLLATE NOCASE,'ManuFacturer' VARCHAR COLLATE NOCASE,'Supply_No' VARCHAR COLLATE NOCASE,'WholeSalePrice' NUMERIC,'GoodsRemark' VARCHAR COLLATE NOCASE,'HelpRemember' VARCHAR COLLATE NOCASE,'SizeTypeID' VARCHAR COLLATE NOCASE,'DpPrice2' NUMERIC, 'DpPrice3' NUMERIC, 'DpPrice4' NUMERIC, 'DpPrice5' NUMERIC, 'DpPrice6' NUMERIC, 'DpPrice7' NUMERIC, 'DpPrice8' NUMERIC, 'DpPrice9' NUMERIC, 'DpPrice10' NUMERIC, 'DpPrice11' NUMERIC, 'DpPrice12' NUMERIC, 'BuPrice' NUMERIC, 'QiPrice' NUMERIC, 'PuPrice' NUMERIC, 'MaiPrice' NUMERIC, 'ShutOut' INTEGER, 'TaxRate' NUMERIC, 'UpdateTimestamp' BINARY(8), '_UpdateTimestamp' REAL,'Property' VARCHAR COLLATE NOCASE,'XingZhi' VARCHAR COLLATE NOCASE,'Category2' VARCHAR COLLATE NOCASE,'Designer' VARCHAR COLLATE NOCASE,'GoodsDate' VARCHAR COLLATE NOCASE,'EstimatedDeliveryDate' DATETIME,'Definition1' VARCHAR COLLATE NOCASE,'Definition2' VARCHAR COLLATE NOCASE,'Definition3' VARCHAR COLLATE NOCASE,'Definition4' VARCHAR COLLATE NOCASE,'Definition5' VARCHAR COLLATE NOCASE,'Definition6' VARCHAR COLLATE NOCASE,'Definition7' VARCHAR COLLATE NOCASE,'Definition8' VARCHAR COLLATE NOCASE);";

        /// <summary>
        /// Has no key or unique constraint, so the same Goods_No and ColorID pair can be stored
        /// more than once. GoodsLong, RightCust, RightCustEdit, RightWare and RightBrand are built
        /// the same way, with two required columns and no key.
        /// </summary>
        public const string GoodsColorTable = @"CREATE {0} TABLE '{1}GoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL );";

        /// <summary>
        /// Has the same two required columns as GoodsColor, plus an optional Color text column kept
        /// beside each ColorID.
        /// </summary>
        public const string DictGoodsColorTable = @"CREATE {0} TABLE '{1}DictGoodsColor' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'ColorID' VARCHAR COLLATE NOCASE NOT NULL , 'Color' VARCHAR COLLATE NOCASE );";

        public const string GoodsLongTable = @"CREATE {0} TABLE '{1}GoodsLong' ('Goods_No' VARCHAR COLLATE NOCASE NOT NULL , 'Long' VARCHAR COLLATE NOCASE NOT NULL);";

        /// <summary>
        /// Key is neither PRIMARY KEY nor UNIQUE, so one key can have several rows. UpdateTimestamp
        /// is REAL here, while most other tables store a BINARY(8) UpdateTimeStamp.
        /// </summary>
        public const string UpdateTimeListTable = @"CREATE {0} TABLE '{1}UpdateTimeList' ('Key' VARCHAR COLLATE NOCASE, 'UpdateTimestamp' REAL);";

        /// <summary>
        /// UserNo is the primary key, and COLLATE NOCASE makes user numbers that differ only in
        /// letter case count as the same key.
        /// </summary>
        public const string RightTable = @"CREATE {0} TABLE '{1}Right' ('UserNo' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , 'UserName' VARCHAR COLLATE NOCASE, 'Description' VARCHAR COLLATE NOCASE, 'Password' VARCHAR COLLATE NOCASE, 'WarehouseID' VARCHAR COLLATE NOCASE, 'CustomerID' VARCHAR COLLATE NOCASE, 'ZoneID' VARCHAR COLLATE NOCASE, 'SuperPower' INTEGER, 'M_USher_OR_R' NUMERIC, 'TranSet' INTEGER, 'Discount' INTEGER, 'UnPosted' INTEGER, 'OverCredit' INTEGER, 'ModiOrdersPrice' INTEGER, 'Rebate' NUMERIC, 'MobileTel' VARCHAR COLLATE NOCASE, 'MobileTelType' VARCHAR COLLATE NOCASE, 'ShutOut' INTEGER, 'UpdateTimeStamp' BINARY(8));";

        /// <summary>
        /// AutoID is declared INTEGER PRIMARY KEY, so in SQLite it aliases the rowid and is
        /// assigned automatically when an insert leaves it null.
        /// </summary>
        public const string RightAddTable = @"CREATE {0} TABLE '{1}RightAdd' ('AutoID' INTEGER PRIMARY KEY  NOT NULL , 'UserNo' VARCHAR COLLATE NOCASE, 'ModuleID' VARCHAR COLLATE NOCASE, 'AddNew' INTEGER, 'Modify' INTEGER, 'DeleteRec' INTEGER, 'ReadRec' INTEGER, 'Post' INTEGER, 'AddIn' INTEGER);";

        public const string RightCustTable = @"CREATE {0} TABLE '{1}RightCust' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Customer_ID' VARCHAR COLLATE NOCASE NOT NULL );";

        public const string RightCustEditTable = @"CREATE {0} TABLE '{1}RightCustEdit' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Customer_ID' VARCHAR COLLATE NOCASE NOT NULL );";

        public const string RightWareTable = @"CREATE {0} TABLE '{1}RightWare' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Warehouse_No' VARCHAR COLLATE NOCASE NOT NULL );";

        public const string RightBrandTable = @"CREATE {0} TABLE '{1}RightBrand' ('UserNo' VARCHAR COLLATE NOCASE NOT NULL , 'Brand' VARCHAR COLLATE NOCASE NOT NULL );";

        /// <summary>
        /// Customer_ID is the primary key and is compared without case. VipUseGroup,
        /// BusinessManGroup and repoffice_id are declared without COLLATE NOCASE, so text
        /// comparisons on those three columns are case-sensitive.
        /// </summary>
        public const string CustomerTable = @"CREATE {0} TABLE '{1}Customer' ('Customer_ID' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , 'Customer_Na' VARCHAR COLLATE NOCASE, 'Abbrev' VARCHAR COLLATE NOCASE,'Address' VARCHAR COLLATE NOCASE,'Tel1' VARCHAR COLLATE NOCASE, 'Tel2' VARCHAR COLLATE NOCASE, 'ZipCode' VARCHAR COLLATE NOCASE, 'Fax' VARCHAR COLLATE NOCASE, 'KeyMan' VARCHAR COLLATE NOCASE, 'Mathod' VARCHAR COLLATE NOCASE, 'Saletarget' NUMERIC, 'Area' NUMERIC, 'Fee' NUMERIC, 'Flag' INTEGER, 'Email' VARCHAR COLLATE NOCASE, 'Credit' INTEGER, 'Discount' NUMERIC, 'Region' VARCHAR COLLATE NOCASE, 'Group' VARCHAR COLLATE NOCASE, 'Warehouse_No' VARCHAR COLLATE NOCASE, 'Calulate' VARCHAR COLLATE NOCASE, 'SaleMan' VARCHAR COLLATE NOCASE, 'FDiscount' NUMERIC, 'FormulaId' VARCHAR COLLATE NOCASE, 'OverCrdt' INTEGER, 'ExchangeRate' NUMERIC, 'ExchangeCyc' NUMERIC, 'ExchangeFirst' NUMERIC, 'Level' INTEGER, 'City' VARCHAR COLLATE NOCASE, 'FictitiousPerson' VARCHAR COLLATE NOCASE, 'Sort' VARCHAR COLLATE NOCASE, 'SortCycDays' INTEGER, 'Province' VARCHAR COLLATE NOCASE, 'Remark' VARCHAR COLLATE NOCASE, 'PuDiscount' NUMERIC, 'MaiDiscount' NUMERIC, 'DealInPattern' VARCHAR COLLATE NOCASE, 'PractiseDate' DATETIME, 'ShutOutDate' DATETIME, 'Deposit' NUMERIC, 'ShutOut' INTEGER, 'QiExchangeRate' NUMERIC, 'QiExchangeCyc' INTEGER, 'BuExchangeRate' NUMERIC, 'BuExchangeCyc' INTEGER, 'PuExchangeRate' NUMERIC, 'PuExchangeCyc' INTEGER, 'DpPriceType' VARCHAR COLLATE NOCASE, 'BalancePriceGetFromGoods' INTEGER, 'AllowMinusStock' INTEGER, 'MarketPlaceDiscount' NUMERIC, 'BalancePriceType' VARCHAR COLLATE NOCASE, 'Country' VARCHAR COLLATE NOCASE, 'Shops_ID' VARCHAR COLLATE NOCASE, 'Company_ID' VARCHAR COLLATE NOCASE, 'Item' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8),'NoSPromoScale' NUMERIC,'CheckMinusStockWhenPosDayBalance' INTEGER,'SPromoBeforeVip' INTEGER,'IsMall' INTEGER,'NotSendMobileMsg' INTEGER,VipUseGroup VARCHAR, '_UpdateTimestamp' REAL,BusinessManGroup VARCHAR,NotIntegral INT,repoffice_id VARCHAR,'PropertyLevel' VARCHAR COLLATE NOCASE);";

        /// <summary>
        /// Both columns are required, and nothing makes a Customer_ID and MachineID pair unique.
        /// </summary>
        public const string CustomerMachineTable = @"CREATE {0} TABLE '{1}CustomerMachine' ('Customer_ID' VARCHAR COLLATE NOCASE NOT NULL , 'MachineID' VARCHAR COLLATE NOCASE NOT NULL);";

        /// <summary>
        /// Barcode is the primary key, so one barcode can point to only one Goods_No, ColorID, Long
        /// and Size combination. Those four columns may repeat across different barcodes.
        /// </summary>
        public const string BarcodeTable = @"CREATE {0} TABLE '{1}Barcode' ('Goods_No' VARCHAR COLLATE NOCASE, 'ColorID' VARCHAR COLLATE NOCASE, 'Long' VARCHAR COLLATE NOCASE, 'Size' VARCHAR COLLATE NOCASE, 'Barcode' VARCHAR COLLATE NOCASE PRIMARY KEY  NOT NULL , 'UpdateTimeStamp' BINARY(8), '_UpdateTimestamp' REAL);";

        /// <summary>
        /// NAME is the primary key, so each option name holds exactly one Data value, and names
        /// that differ only in case collide.
        /// </summary>
        public const string OptionsTable = @"CREATE {0} TABLE '{1}Options' ('NAME' VARCHAR COLLATE NOCASE PRIMARY KEY NOT NULL , 'Data' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8));";

        /// <summary>
        /// Unlike the other templates, this one is a regular string that ends in a line break.
        /// SQLite ignores the trailing whitespace after the statement.
        /// </summary>
        public const string DictSizeTable = "CREATE {0} TABLE '{1}DictSize' ('Size' VARCHAR COLLATE NOCASE NOT NULL,'Size_Class' VARCHAR COLLATE NOCASE NOT NULL,'DisplayIndex' INTEGER,'FieldName' VARCHAR COLLATE NOCASE,'Posted' INTEGER, 'UpdateTimeStamp' BINARY(8));\r\n";

        /// <summary>
        /// BuisnessManID is the key. Name and Sex are NOT NULL, so every insert must supply both.
        /// </summary>
        public const string BuisnessManTable = @"CREATE {0} TABLE '{1}BuisnessMan' ('BuisnessManID' VARCHAR COLLATE NOCASE PRIMARY KEY NOT NULL ,'Name' VARCHAR COLLATE NOCASE NOT NULL ,'Sex' VARCHAR COLLATE NOCASE NOT NULL ,'WorkDate' DATETIME ,'BirthDate' DATETIME,'CustomerID' VARCHAR COLLATE NOCASE,'EnglishName' VARCHAR COLLATE NOCASE,'NativePlace' VARCHAR COLLATE NOCASE,'People' VARCHAR COLLATE NOCASE,'Marriage'INTEGER,'IDCard' VARCHAR COLLATE NOCASE,'Learning' VARCHAR COLLATE NOCASE,'Speciality' VARCHAR COLLATE NOCASE,'Accomplished' VARCHAR COLLATE NOCASE,'Tel1' VARCHAR COLLATE NOCASE,'Tel2' VARCHAR COLLATE NOCASE,'Address' VARCHAR COLLATE NOCASE,'Department' VARCHAR COLLATE NOCASE,'Type' VARCHAR COLLATE NOCASE,'Status' VARCHAR COLLATE NOCASE,'Remark' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8),'ShutOut' INTEGER, '_UpdateTimestamp' REAL);";

        /// <summary>
        /// PaymentID is required but is not a key, so the table itself does not reject duplicate
        /// payment IDs.
        /// </summary>
        public const string RetailPaymentTable = @"CREATE {0} TABLE '{1}RetailPayment' ('PaymentID' VARCHAR COLLATE NOCASE NOT NULL ,'PaymentName' VARCHAR COLLATE NOCASE NOT NULL ,'SetDefault' INTEGER ,'ReturnChange' INTEGER,'ExchangeRate' NUMERIC,'HandlingCharge' NUMERIC, 'UpdateTimeStamp' BINARY(8),'NoIntegral' INTEGER,'NoSPromo' INTEGER,'IsTokenCoil' INTEGER,'BankCard' INTEGER);";

        /// <summary>
        /// Key and Value are required while Key2 may be null. There is no key, so a lookup by Key
        /// can match several rows.
        /// </summary>
        public const string GenericTable = @"CREATE {0} TABLE '{1}Generic' ('Key' VARCHAR COLLATE NOCASE NOT NULL ,'Key2' VARCHAR COLLATE NOCASE,'Value' VARCHAR COLLATE NOCASE NOT NULL);";

        /// <summary>
        /// Weather is required but not unique.
        /// </summary>
        public const string DictWeatherTable = @"CREATE {0} TABLE '{1}DictWeather' ('Weather' VARCHAR COLLATE NOCASE NOT NULL, 'UpdateTimeStamp' BINARY(8));";

        /// <summary>
        /// No constraint stops two rows from having the same TableName and ColumnName.
        /// </summary>
        public const string ColumnLengthTable = @"CREATE {0} TABLE '{1}ColumnLength' ('TableName' VARCHAR COLLATE NOCASE NOT NULL,'ColumnName' VARCHAR COLLATE NOCASE NOT NULL,'Length' INTEGER);";

        /// <summary>
        /// ID is a plain INTEGER, not a key, so SQLite does not fill it in automatically.
        /// </summary>
        public const string CheckLogTable = @"CREATE {0} TABLE '{1}CheckLog' ('ID' INTEGER,'PosDate' DATETIME,'Customer_ID' VARCHAR COLLATE NOCASE,'ClassName' VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8));";

        /// <summary>
        /// Only CheckID, Type, Status and Posted are NOT NULL, so an insert must supply these four.
        /// CheckID is not declared a key, so the table accepts duplicate check IDs.
        /// </summary>
        public const string LocalCheckTable = @"CREATE {0} TABLE '{1}LocalCheck' (
	'CheckID' VARCHAR COLLATE NOCASE NOT NULL,
	'Warehouse_No' VARCHAR COLLATE NOCASE ,
	'Customer_ID' VARCHAR COLLATE NOCASE ,
	'ClassName' VARCHAR COLLATE NOCASE ,
	'CheckDate' DATETIME ,
	'Remark' VARCHAR COLLATE NOCASE ,
	'Modi_Date' DATETIME ,
	'Operator' VARCHAR COLLATE NOCASE ,
	'CheckQt' INTEGER ,
	'PaymentWay' VARCHAR COLLATE NOCASE ,
	'PaymentWay1' VARCHAR COLLATE NOCASE ,
	'VIP_Card' VARCHAR COLLATE NOCASE ,
	'Class' VARCHAR COLLATE NOCASE ,
	'Type' INTEGER NOT NULL,
	'Status' INTEGER NOT NULL,
	'Posted' INTEGER NOT NULL,
	'PostedDate' DATETIME ,
	'PostUser' VARCHAR COLLATE NOCASE ,
	'Money' NUMERIC ,
	'Money1' NUMERIC ,
	'Input_Date' DATETIME ,
	'BuisnessManID' VARCHAR COLLATE NOCASE ,
	'Manual_ID' VARCHAR COLLATE NOCASE ,
	'CheckTime' DATETIME ,
	'TotalMoney' NUMERIC ,
	'FormulaID' VARCHAR COLLATE NOCASE ,
	'Stamp' INTEGER ,
	'UsedStamp' INTEGER ,
	'BuyType' VARCHAR COLLATE NOCASE ,
	'PaymentWay2' VARCHAR COLLATE NOCASE ,
	'PaymentWay3' VARCHAR COLLATE NOCASE ,
	'Money2' NUMERIC ,
	'Money3' NUMERIC ,
	'MachineID' VARCHAR COLLATE NOCASE ,
	'IntegralAmount' NUMERIC ,
	'TokenCoilAmount' NUMERIC ,
	'DiscountAmount' NUMERIC ,
	'JiZhang' INTEGER ,
	'JzOperator' VARCHAR COLLATE NOCASE ,
	'JzDate' DATETIME ,
	'BusinessType' VARCHAR COLLATE NOCASE ,
	'DegressionIntegral' INTEGER ,
	'DegressionMoney' NUMERIC ,
	'EqualMoney' NUMERIC ,
	'Weather' VARCHAR COLLATE NOCASE ,
	'Temperature1' INTEGER ,
	'Temperature2' INTEGER ,
    'Dealed' INTEGER,
	'CheckCounteractAmount' NUMERIC,
	'CheckCounteractIntegral' NUMERIC,
	'CheckOrderID' VARCHAR COLLATE NOCASE ,    
	'MarketCheckID' VARCHAR COLLATE NOCASE ,
	'MarketVip' VARCHAR COLLATE NOCASE ,
	'MarketSPromoID' VARCHAR COLLATE NOCASE,
	'SPromoEx12Integral' NUMERIC ,
	'MarketVipCardType' VARCHAR COLLATE NOCASE 
)";

        /// <summary>
        /// No foreign key is declared, so the database does not tie these rows to a LocalCheck row
        /// with the same CheckID. Most column names here are unquoted.
        /// </summary>
        public const string LocalPaymentTable = @"CREATE {0} TABLE '{1}LocalPayment' ('CheckID' VARCHAR COLLATE NOCASE,PaymentId VARCHAR COLLATE NOCASE
        ,PaymentName VARCHAR COLLATE NOCASE,Amount NUMERIC,IsReturnChange NUMERIC,SetDefault INTEGER,NumNo VARCHAR COLLATE NOCASE,Balance NUMERIC)";

        /// <summary>
        /// Detail rows are linked to a check only by CheckID. SQLite does not enforce the declared
        /// lengths such as VARCHAR(50) or VARCHAR(2000), so longer text is stored as given.
        /// </summary>
        public const string LocalCheckDetailTable = @"CREATE {0} TABLE '{1}LocalCheckDetail' ('CheckID' VARCHAR COLLATE NOCASE,lSale VARCHAR COLLATE NOCASE,Barcode VARCHAR COLLATE NOCASE,GoodsId VARCHAR COLLATE NOCASE,GoodsName VARCHAR COLLATE NOCASE,ColorID VARCHAR COLLATE NOCASE,ColorName VARCHAR COLLATE NOCASE,GoodsLong VARCHAR COLLATE NOCASE,GoodsSize VARCHAR COLLATE NOCASE,UnitPrice NUMERIC,RetailPrice NUMERIC,RetailPriceUP NUMERIC,Discount NUMERIC,BalancePrice NUMERIC,MarketPlaceDiscount NUMERIC,Quantity NUMERIC,Amount NUMERIC,BuisnessMan VARCHAR COLLATE NOCASE,Integral NUMERIC,ShouQuanRen VARCHAR COLLATE NOCASE,SizeField VARCHAR COLLATE NOCASE
        ,Explain VARCHAR COLLATE NOCASE,PurchasePrice NUMERIC,pre_discountprice NUMERIC,SPromoInfo VARCHAR(2000),SaleTypeID INTEGER,Warehouse_No VARCHAR(50),RetailOrderID VARCHAR(50),OriginalCheckGoodsID VARCHAR COLLATE NOCASE,GoodsSortID INTEGER)";

        /// <summary>
        /// ColorID is NOT NULL but not unique, so the same color ID can appear with different
        /// names.
        /// </summary>
        public const string DictColorTable = @"CREATE {0} TABLE '{1}DictColor' ('ColorID' VARCHAR COLLATE NOCASE NOT NULL ,'Color' VARCHAR COLLATE NOCASE,'ColorGroup'VARCHAR COLLATE NOCASE, 'UpdateTimeStamp' BINARY(8));";

        /// <summary>
        /// Has no key, so the same CheckID and TokenCoilID pair can be written more than once.
        /// </summary>
        public const string CheckTokenCoilTable = @"CREATE {0} TABLE '{1}CheckTokenCoil' ('CheckID' VARCHAR COLLATE NOCASE,'TokenCoilID' VARCHAR COLLATE NOCASE,'PaymentID'VARCHAR COLLATE NOCASE);";

        /// <summary>
        /// Amount and PayAmount are declared VARCHAR, so SQLite gives them text affinity and stores
        /// numbers written to them as text.
        /// </summary>
        public const string CheckVipAmountTable = @"CREATE {0} TABLE '{1}CheckVipAmount' ('CheckID' VARCHAR COLLATE NOCASE,'Vip' VARCHAR COLLATE NOCASE,'Amount'VARCHAR COLLATE NOCASE,'PayAmount'VARCHAR COLLATE NOCASE);";

        /// <summary>
        /// Holds ID values by Customer_ID and Date. Nothing makes that pair unique.
        /// </summary>
        public const string LocalCheckID = @"CREATE {0} TABLE '{1}LocalCheckID' (
            'Customer_ID' VARCHAR COLLATE NOCASE ,
	        'Date' DATETIME ,
            'ID' INTEGER)";

        //VIP表
        public const string CustomerVipTable2 = @"CREATE {0} TABLE {2} '{1}CustomerVIP' (
             [VIP] [varchar](50) PRIMARY KEY NOT NULL,
	        [BegainDate] [datetime] NOT NULL,
	        [ExpireDate] [datetime] NOT NULL,
	        [Name] [varchar](12) NOT NULL,
	        [Sex] [char](2) NULL,
	        [BirthDate] [datetime] NULL,
	        [Height] [varchar](10) NULL,
	        [Weight] [varchar](10) NULL,
	        [ShoeSize] [varchar](10) NULL,
	        [Tel] [varchar](20) NULL,
	        [Email] [varchar](60) NULL,
	        [Address] [varchar](60) NULL,
	        [Discount] [numeric](6, 3) NULL,
	        [Remark] [varchar](100) NULL,
	        [EngName] [varchar](20) NULL,
	        [IDCard] [varchar](20) NULL,
	        [Work] [varchar](20) NULL,
	        [Earning] [varchar](20) NULL,
	        [MobileTel] [varchar](20) NULL,
	        [EncryptVIP] [varchar](20) NULL,
	        [FrockSize] [varchar](20) NULL,
	        [DownSize] [varchar](20) NULL,
	        [LeiBie] [varchar](20) NULL,
	        [WaistLine] [varchar](20) NULL,
	        [Customer_ID] [varchar](20) NULL,
	        [Group] [varchar](20) NULL,
	        [VipGrade] [varchar](10) NULL,
	        [RGUser] [varchar](20) NULL,
	        [JBUser] [varchar](20) NULL,
	        [PayCardUser] [varchar](20) NULL,
	        [UseStatus] [varchar](20) NULL,
	        [HisIntegral] [numeric](11, 4) NULL,
	        [Information] [varchar](30) NULL,
	        [Imprest] [numeric](9, 2) NULL,
	        [Input_Date] [datetime] NULL,
	        [NativePlace] [varchar](20) NULL,
	        [City] [varchar](20) NULL,
	        [InCity] [varchar](20) NULL,
	        [PostCode] [varchar](20) NULL,
	        [Nationality] [varchar](20) NULL,
	        [PostalCode] [varchar](6) NULL,
	        [MobileTel2] [varchar](15) NULL,
	        [MarketCodeType] [varchar](10) NULL,
	        [AgeBound] [varchar](15) NULL,
	        [FeedBackMode] [varchar](30) NULL,
	        [Status] [varchar](20) NULL,
	        [UpdateTime] [datetime] NULL,
	        [OldVIP] [char](10) NULL,
	        [LossReportTime] [datetime] NULL,
	        [Integral] [numeric](11, 2) NULL,
	        [Flag] [bit] NULL,
	        [Posted] [bit] NULL,
	        [PostedDate] [datetime] NULL,
	        [PostUser] [char](10) NULL,
	        [Passwords] [varchar](40) NULL,
	        [OriginalCustomer] [varchar](20) NULL,
	        [RelationVip] [varchar](20) NULL,
	        [Picture] [varchar](200) NULL,
	        [isExchange] [bit] NULL,
	        [MobileTel3] [varchar](15) NULL,
            'UpdateTimeStamp' BINARY(8),
	        [BusinessManID] [varchar](10) NULL,
            '_UpdateTimestamp' REAL,

            DispatchStatus varchar(50) NULL,
            DispatchUser varchar(50) NULL,
            DispatchDate datetime NULL,

            Reposted [bit] NULL,

            RepostUser varchar(50) NULL,
            RepostDate datetime NULL,
            RepostRemark varchar(500) NULL
        )";

        /// <summary>
        /// Fills {2} with an empty string and keeps {0} and {1} as placeholders for a later Format
        /// call, so this field takes two arguments while CustomerVipTable2 takes three.
        /// </summary>
        public static string CustomerVipTable = String.Format(CustomerVipTable2, "{0}", "{1}", "");

        /// <summary>
        /// This one keeps {2}, so it needs three Format arguments, unlike CustomerVipTable.
        /// </summary>
        public static string CustomerVipChildren = @"CREATE {0} TABLE {2} '{1}CustomerVipChildren' (
                        [VIP] [varchar](50) NOT NULL,
                        [Name] [varchar](30) NOT NULL,
                        [BirthDay] [datetime] NULL,
                        [Sex] [varchar](2) NULL
        )";

        /// <summary>
        /// No column is NOT NULL or a key, so duplicate VipGrade rows are accepted.
        /// </summary>
        public const string VipGradeTable2 = @"CREATE {0} TABLE {2} '{1}VipGrade' (
            [VipGradeSN] INT NULL ,
            [VipGrade] VARCHAR(50) NULL ,
            [Discount] NUMERIC(12,4) NULL,
            [Step] INTEGER,
            [AmountStep] NUMERIC,
            [NotAllowExchange] INTEGER,
            [CheckCycle] INTEGER,
            [VipGradeName] VARCHAR,
            [ParentVipGrade] VARCHAR,
            [IsDefault] INTEGER,
            [IsAddValue] INTEGER,
            [UpType] INTEGER,
            [VipGradeGroup] VARCHAR,
            [NotIntegral] INTEGER,
            [AddValueRestoreDpPrice] INTEGER
            )";

        /// <summary>
        /// Same two-argument form as CustomerVipTable, built from VipGradeTable2.
        /// </summary>
        public static string VipGradeTable = String.Format(VipGradeTable2, "{0}", "{1}", "");

        /// <summary>
        /// Quotes the table name with square brackets instead of single quotes. PdStockID is the
        /// primary key but is declared NULL, and SQLite allows NULL in a non-integer primary key,
        /// so rows without an ID are accepted. Type defaults to '2' when an insert omits it.
        /// </summary>
        public const string PdStockTable = @"CREATE {0} TABLE [{1}PdStock] (
            [PdStockID] VARCHAR(50)  NULL PRIMARY KEY,
            [Manual_ID] VARCHAR(50) COLLATE NOCASE  NULL,
            [Warehouse_No] VARCHAR(50) COLLATE NOCASE NULL,
            [Customer_ID] VARCHAR(50) COLLATE NOCASE NULL,
            [Type] SHORT DEFAULT '2' NULL,
            [PdStock_Date] DATE  NULL,
            [Operator] VARCHAR(50)  NULL,
            [Posted] BOOLEAN  NULL,
            [PostedDate] DATE  NULL,
            [PostUser] VARCHAR(50)  NULL,
            [PdTimes] VARCHAR(50)  NULL,
            [Input_Date] DATE  NULL,
            [Remark] VARCHAR(500)  NULL,
            [Dealed] INTEGER,
            [JiZhang] BOOLEAN,
            [JiZhangDate] DATE  NULL,
            [JiZhangOperator] VARCHAR(50)  NULL,
            [PartStocktake] INTEGER
            )";

        /// <summary>
        /// PdStockID is required and links each row to a PdStock row. PdStockGoodsID has the same
        /// nullable primary key as PdStock.
        /// </summary>
        public const string PdStockGoodsTable = @"CREATE {0} TABLE [{1}PdStockGoods] (
[PdStockGoodsID] VARCHAR(50)  NULL PRIMARY KEY,
[PdStockID] VARCHAR(50)  NOT NULL,
[Location] VARCHAR(50) COLLATE NOCASE NULL,
[Goods_No] VARCHAR(50) COLLATE NOCASE NOT NULL,
[Grade] VARCHAR(50)  NULL,
[Quantity] INTEGER  NULL,
[Explain] VARCHAR(500)  NULL
)";

        /// <summary>
        /// AUTOINCREMENT on the INTEGER PRIMARY KEY makes SQLite assign AutoID values that are
        /// never reused, even after deletes, and it records the last value in the sqlite_sequence
        /// table.
        /// </summary>
        public const string PdStockDetailTable = @"CREATE {0} TABLE [{1}PdStockDetail] (
[AutoID] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT,
[PdStockID] VARCHAR(50)  NOT NULL,
[PdStockGoodsID] VARCHAR(50)  NOT NULL,
[ColorID] VARCHAR(50)  NULL,
[Long] VARCHAR(50)  NULL,
[Data] VARCHAR(500)  NULL
)";

        /// <summary>
        /// Stores one Quantity and a SizeIndex per row. Nothing makes the Goods_No, ColorID, Long
        /// and Size combination unique, so the same combination can appear more than once.
        /// </summary>
        public const string StockTable = @"CREATE {0} TABLE '{1}Stock' (
        [Goods_No] VARCHAR(50) NULL 
        ,[ColorID] VARCHAR(50) NULL
        ,[Long] VARCHAR(50) NULL 
        ,[Size] VARCHAR(50) NULL 
        ,[Quantity] INT NULL 
        ,[SizeIndex] INT NULL 
        )";

        /// <summary>
        /// Scale is DECIMAL, which SQLite maps to NUMERIC affinity.
        /// </summary>
        public const string CheckScaleTable = @"CREATE {0} TABLE '{1}CheckScale' (
        [CheckID] VARCHAR(50) NULL 
        ,[Employee] VARCHAR(50) NULL
        ,[Scale] DECIMAL NULL 
        )";

        public const string CustomerBrandMarketPlaceDiscountTable = @"CREATE {0} TABLE '{1}CustomerBrandMarketPlaceDiscount' (
            [Customer_ID] VARCHARCOLLATE NOCASE (50),
            [Brand] VARCHAR(50) COLLATE NOCASE NULL,
            [Category] VARCHAR(50) COLLATE NOCASE NULL,
            [Discount] DECIMAL  NULL
        )";

        /// <summary>
        /// ReturnMoney has REAL affinity, a binary floating value, unlike the NUMERIC or DECIMAL
        /// money columns in the other tables.
        /// </summary>
        public const string CheckSPromoExTable = @"CREATE {0} TABLE '{1}CheckSPromoEx' (
        [CheckID] VARCHAR(50) NULL 
        ,[SPromoID] VARCHAR(50) NULL
        ,[ReturnMoney] REAL
        )";

        /// <summary>
        /// Every column may be null, and there is no key, so one CheckID can have several card
        /// rows.
        /// </summary>
        public const string DepositCardUseTable = @"CREATE {0} TABLE '{1}DepositCardUse' (
        [CheckID] VARCHAR(50) NULL 
        ,[CardID] VARCHAR(50) NULL
        ,[Amount] DECIMAL  NULL
        ,[SequenceNo] VARCHAR(50) NULL
        ,[BusiManID]  VARCHAR(50) NULL
        )";

        /// <summary>
        /// This is the only template CreateTable runs. It has no key and no constraint on the bit
        /// positions.
        /// </summary>
        public const string BarcodeSettingTable = @"CREATE {0} TABLE '{1}BarcodeSetting' (
        [AutoID] INT NULL ,
        [BarcodeMode] VARCHAR(50) NULL ,
        [Length] INT NULL ,
        [StartBit] INT NULL ,
        [EndBit] INT NULL 
        )";

        /// <summary>
        /// Contains the {2} slot, so Format needs three arguments for it.
        /// </summary>
        public const string GoodsLabelBillTable = @"CREATE {0} TABLE {2} '{1}GoodsLabelBill' (
        'LabelNo' VARCHAR,'AccBillType' VARCHAR,'AccBillNo' VARCHAR,'CartonMark' VARCHAR
        )";

        /// <summary>
        /// Has no key, so one TableName and ColumnName pair can have several rows.
        /// </summary>
        public const string ColumnRulesTable = @"CREATE {0} TABLE '{1}ColumnRules' ('TableName' VARCHAR , 'ColumnName' VARCHAR , 'Caption' VARCHAR , 'Width' INTEGER, 'Visible' INTEGER, 'Locked' INTEGER, 'DataType' VARCHAR, 'Length' INTEGER, 'FindList' INTEGER, 'DisplayIndex' INTEGER);";

        public const string CheckBankCardTranTable2 = @"CREATE {0} TABLE {2} '{1}CheckBankCardTran' ('CheckID' VARCHAR,'ID' VARCHAR,'Data' VARCHAR, 'TranID' VARCHAR);";

        /// <summary>
        /// Same two-argument form, built from CheckBankCardTranTable2.
        /// </summary>
        public static string CheckBankCardTranTable = String.Format(CheckBankCardTranTable2,
            "{0}", "{1}", "");

        /// <summary>
        /// BalanceDate and Input_Date are VARCHAR, so comparisons on them are text comparisons and
        /// order correctly only when the stored dates use a sortable format.
        /// </summary>
        public const string PosDayBalanceTable = @"CREATE {0} TABLE '{1}PosDayBalance' ('Customer_ID' VARCHAR COLLATE NOCASE, 'BalanceDate' VARCHAR, 'Dealed' INTEGER, 'ReserveMoney' NUMERIC, 'Input_Date' VARCHAR);";

        /// <summary>
        /// The base tables, by name and template, that the loaders and the upgrade steps expect.
        /// </summary>
        private static readonly string[,] BaseTables = {
            { "Goods", GoodsTable }, { "GoodsColor", GoodsColorTable }, { "DictGoodsColor", DictGoodsColorTable },
            { "GoodsLong", GoodsLongTable }, { "Right", RightTable }, { "RightAdd", RightAddTable },
            { "RightCust", RightCustTable }, { "RightCustEdit", RightCustEditTable }, { "RightWare", RightWareTable },
            { "RightBrand", RightBrandTable }, { "Customer", CustomerTable }, { "CustomerMachine", CustomerMachineTable },
            { "CustomerBrandMarketPlaceDiscount", CustomerBrandMarketPlaceDiscountTable }, { "Barcode", BarcodeTable },
            { "Options", OptionsTable }, { "Generic", GenericTable }, { "DictColor", DictColorTable },
            { "DictSize", DictSizeTable }, { "DictWeather", DictWeatherTable }, { "RetailPayment", RetailPaymentTable },
            { "BuisnessMan", BuisnessManTable }, { "PdStock", PdStockTable }, { "PdStockGoods", PdStockGoodsTable },
            { "PdStockDetail", PdStockDetailTable }, { "ColumnRules", ColumnRulesTable }, { "LocalCheck", LocalCheckTable },
            { "LocalCheckDetail", LocalCheckDetailTable }, { "LocalPayment", LocalPaymentTable },
            { "CheckTokenCoil", CheckTokenCoilTable }, { "CheckVipAmount", CheckVipAmountTable },
            { "CheckScale", CheckScaleTable }, { "CheckSPromoEx", CheckSPromoExTable }, { "DepositCardUse", DepositCardUseTable },
            { "LocalCheckID", LocalCheckID }, { "CheckLog", CheckLogTable }, { "PosDayBalance", PosDayBalanceTable }
        };

        #endregion

        /// <summary>
        /// Creates each base table from its template when the database does not have it yet.
        /// </summary>
        public static void CreateBaseTables()
        {
            // The existence check goes through GenericBusiness rather than through the connection
            // opened below.
            GenericBusiness bll = new GenericBusiness();
            var factory = NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                // Each method builds the connection string from DataBaseName when it runs.
                // DataBaseName is a static field that is not readonly, so assigning it before a
                // call sends that call to another file.
                conn.ConnectionString = "Data Source=" + DataBaseName;
                conn.Open();
                using (DbCommand dbCommand = conn.CreateCommand())
                {
                    // Walks BaseTables in array order. GetLength(0) is the number of name and
                    // template pairs.
                    for (int i = 0; i < BaseTables.GetLength(0); i++)
                    {
                        // A table that already exists is left as it is, even if its columns differ
                        // from the template. Columns added to a template are therefore not added
                        // to an existing table here.
                        if (bll.ExistsTable(BaseTables[i, 0])) continue;
                        // The three empty arguments fill {0}, {1} and {2}, and templates without
                        // {2} ignore the third. For Goods the text becomes CREATE  TABLE 'Goods'
                        // (...), a permanent table with no prefix.
                        dbCommand.CommandText = string.Format(BaseTables[i, 1], "", "", "");
                        // A failing statement throws and ends the loop, so tables later in
                        // BaseTables are not created by this call.
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
        }
        
        ///<summary>
        /// Create DbProviderFactory
        ///</summary>
        /// 
        public static DbProviderFactory NewDbProviderFactory()
        {
            // Requires the SQLite provider to be registered with DbProviderFactories; otherwise
            // GetFactory throws.
            return System.Data.Common.DbProviderFactories.GetFactory("System.Data.SQLite");
        }

        //修改数据库
        public static void UpdateData(DbProviderFactory fact, DbConnection cnn, string tableName, DataTable dtSrc)
        {
            // Passing false makes the SELECT use * rather than the source columns, so the schema
            // covers every column of the table.
            UpdateData(fact, cnn, tableName, dtSrc, false);
        }

        /// <summary>
        /// Appends every row of dtSrc as a new row of tableName through a command builder. Only
        /// columns present in both tables are copied, so extra source columns are dropped and
        /// missing ones take the table default.
        /// </summary>
        public static void UpdateData(DbProviderFactory fact, DbConnection cnn, string tableName, DataTable dtSrc, bool userDtColumn)
        {
            DbCommand cmd = cnn.CreateCommand();
            DbDataAdapter adapter = fact.CreateDataAdapter();
            adapter.SelectCommand = cmd;
            // The command builder derives the INSERT from the SELECT below, so that SELECT must
            // return the key column of the table.
            DbCommandBuilder cmdBuilder = fact.CreateCommandBuilder();
            // Attaching the adapter lets the builder generate the INSERT command when
            // adapter.Update runs.
            cmdBuilder.DataAdapter = adapter;

            StringBuilder sb = new StringBuilder();
            if (userDtColumn)
            {
                foreach (DataColumn col in dtSrc.Columns)
                {
                    // Brackets quote each column name, so names that are SQL keywords, such as
                    // Group, still form a valid SELECT.
                    sb.AppendFormat(",[{0}]", col.ColumnName);
                }
            }
            // With userDtColumn the SELECT lists only the source columns; Remove(0, 1) strips the
            // leading comma. An empty column set would leave no column list and give invalid SQL.
            cmd.CommandText = string.Format("SELECT {0} FROM [{1}]", userDtColumn ? sb.Remove(0, 1).ToString() : "*", tableName);
            System.Data.DataSet ds = new System.Data.DataSet();
            // This loads the whole table into memory only to get its schema; on a large table it
            // costs time and memory for every call.
            adapter.Fill(ds);
            foreach (DataRow row in dtSrc.Rows)
            {
                // NewRow uses the schema that Fill loaded, so the new row has only the table's
                // columns.
                DataRow newRow = ds.Tables[0].NewRow();

                foreach (DataColumn col in dtSrc.Columns)
                {
                    // DataColumnCollection.Contains ignores case, so a source column named
                    // goods_no still matches Goods_No.
                    if (ds.Tables[0].Columns.Contains(col.ColumnName))
                        newRow[col.ColumnName] = row[col];
                }
                // Adding the row marks it Added. Nothing reaches the database until
                // adapter.Update.
                ds.Tables[0].Rows.Add(newRow);
            }
            // Only rows added above have Added state, so the update issues only INSERTs; a
            // duplicate primary key makes it throw.
            adapter.Update(ds);
        }

        #region 密文加密
        /// <summary>
        /// 用密文对文本进行加密
        /// </summary>
        /// <param name="mstext"></param>
        /// <returns></returns>
        public static string Encrypt(string mstext, string CodeWord)
        {
            // Collects one output character for each input character that finds a matching row.
            string messtr = "";

            //初始化加密因子
            String Conststr = "8x3p5BeabcdfghijklmnoqrstuvwyzACDEFGHIJKLMNOPQRSTUVWXYZ 1246790-.#/\\!@$<>&*()[]{}';:,?=+~`^|%_" + '\r' + '\n' + '\"';
           
            // Index of the row rotated to make the next row. In the loop below it always equals i
            // - 1.
            int mxsxz = 0;

            // The loop below builds len rows, so chrin must have at least len slots.
            int len = Conststr.Length;
            //二维数组
            String[] chrin = new String[98];

            // Row 0 is the alphabet with no rotation.
            chrin[0] = Conststr;

            //设置最终二维数组
            for (int i = 1; i < len; i++)
            {
                // Each row is the previous row rotated left by one character, as abc becomes bca,
                // so row i starts with Conststr[i].
                string a = chrin[mxsxz].Substring(0, 1);
                string b = chrin[mxsxz].Substring(1);
                chrin[i] = b + a;

                mxsxz++;
            }

            //加密 
            string ValStr = mstext;               //要加密的字符串   
            int MiStrLen = mstext.Length;         //待加密的字符串长度
            int MiMaSx = CodeWord.Length;          //密码的长度
            String Miresult = "";
            // Current position in CodeWord. It advances once per input character, whether or not a
            // row matched.
            int ChrIndex2 = 0;
            for (int MStrlen = 0; MStrlen < MiStrLen; MStrlen++)
            {
                // Reads the input one character at a time, and each character is looked up by its
                // position in Conststr.
                String tpstr = ValStr.Substring(MStrlen, 1);
                // A character not found in Conststr gives -1, and Substring(-1, 1) below then
                // throws.
                int toloc = Conststr.IndexOf(tpstr, 0);
                // An empty code word makes this Substring throw on the first character; an empty
                // input returns an empty string without reading the code word.
                String mcodewd = CodeWord.Substring(ChrIndex2, 1);
                // Scans rows from 0 and stops at the first row that holds the code-word character
                // at the input character's position.
                for (int tt = 0; tt < len; tt++)
                {
                    // Because of the rotation, this matches the row whose first character sits at
                    // index (codeIndex - toloc) mod len in Conststr; for toloc 2 and a code
                    // character at index 5 the output is Conststr[3].
                    if (chrin[tt].Substring(toloc, 1) == mcodewd)
                    {

                        // If no row matches, nothing is appended for this character, so the output
                        // can be shorter than the input.
                        Miresult = chrin[tt].Substring(0, 1);
                        messtr += Miresult;
                        break;
                    }
                }
                ChrIndex2++;
                // Wraps the code-word position so a code word of length 3 is applied as positions
                // 0,1,2,0,1,2,...
                if (ChrIndex2 >= MiMaSx)
                    ChrIndex2 = 0;

            }
            // Miresult holds only the last character found, while messtr holds the whole result.
            return messtr;
        }
        #endregion

        #region 节约空间

        /// <summary>
        /// Calls the barcode trim and then the goods trim.
        /// </summary>
        public static void TrimDB()
        {
            // Barcode trimming runs before goods trimming. Each business object is created new for
            // its single call.
            BarcodeBusiness bllbar = new BarcodeBusiness();
            bllbar.TrimBarcode();
            GoodsBusiness bllbar1 = new GoodsBusiness();
            bllbar1.TrimGoods();
        }
        #endregion

        #region 更新指定表的局部数据
        /// <summary>
        /// Builds one UPDATE from dtUpdate, where each row supplies FieldName, Data and DataType.
        /// The caller's where text is appended as-is and must include the WHERE keyword itself;
        /// without it every row of the table is updated.
        /// </summary>
        public void UpdateData(string tableName, DataTable dtUpdate, string @where)
        {
            int rowCount = 1;
            StringBuilder sb = new StringBuilder();
            var factory = NewDbProviderFactory();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + DataBaseName;
                conn.Open();
                using (DbCommand dbCommand = conn.CreateCommand())
                {
                    sb.Length = 0;
                    // tableName goes into the text unquoted, so a name that is a keyword or
                    // contains spaces must arrive already quoted. For Goods the statement begins
                    // UPDATE Goods  Set .
                    sb.AppendFormat("UPDATE {0} ", tableName + " Set ");
                    // Each row adds one assignment. Rows (UnitPrice, 12.50, numeric) and (Remark,
                    // " new ", varchar) give UnitPrice = @p1 and , Remark = @p2, with values
                    // 12.50m and "new".
                    foreach (DataRow row in dtUpdate.Rows)
                    {
                        // Parameter numbering starts at 1, and the comma prefix depends on it, so
                        // rowCount must start at 1.
                        string paramName = "@p" + rowCount;
                        // Data is read through ToString, so a DBNull Data becomes an empty string.
                        // A column cannot be set to NULL this way.
                        object value = row["Data"].ToString().Trim();
                        decimal number;
                        // Numeric values are parsed with the invariant culture so a decimal point
                        // reads the same on any locale; text that fails to parse is stored as the
                        // trimmed string.
                        if (row["DataType"].ToString().ToLower() == "numeric"
                            && decimal.TryParse((string)value, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                            value = number;
                        // FieldName is placed into the SQL text directly, unlike the value, so it
                        // must be a valid column name. An empty dtUpdate leaves "SET" with no
                        // assignments and the statement fails.
                        sb.AppendFormat("{0} {1} = {2} \n", rowCount > 1 ? "," : "", row["FieldName"].ToString().Trim(), paramName);
                        // Each value goes in as a parameter, so quotes or commas inside Data do
                        // not change the SQL text.
                        DbParameter parameter = dbCommand.CreateParameter();
                        parameter.ParameterName = paramName;
                        parameter.Value = value;
                        dbCommand.Parameters.Add(parameter);
                        rowCount++;
                    }
                    // The where text goes on its own line after the assignments. A null where adds
                    // only a line break, leaving the UPDATE with no filter.
                    sb.AppendLine("");
                    sb.AppendLine(where);
                    dbCommand.CommandText = sb.ToString();
                    // The number of changed rows is discarded, so a where that matches nothing
                    // returns normally.
                    dbCommand.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region 条码扫描建表功能
        /// <summary>
        /// 建表(仅在表不存在时才建立)
        /// </summary>
        /// <param name="tableName"></param>
        public static void CreateTable(string tableName)
        {
            GenericBusiness bll = new GenericBusiness();
            // Returns without opening a connection when ExistsTable reports tableName present.
            // Otherwise the BarcodeSetting template below runs.
            var isTableExist= bll.ExistsTable(tableName);

            if (isTableExist)
                return;

            var factory = NewDbProviderFactory();
            
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + DataBaseName;

                conn.Open();
                using (DbCommand dbCommand = conn.CreateCommand())
                {
                    // Empty arguments leave out the table modifier and the name prefix, creating a
                    // permanent BarcodeSetting table.
                    dbCommand.CommandText = string.Format(BarcodeSettingTable, "", "");
                   
                    // Only the CREATE statement runs and no rows are inserted, so the new table
                    // starts empty.
                    dbCommand.ExecuteNonQuery();
                }

            }
        }
        #endregion

        /// <summary>
        ///  金额的保留小数规则
        /// </summary>
        /// <param name="type">类型(0:四舍五入，1:直接舍去，2:类四舍五入，3:直接进位，4:直接进1角，5:直接舍1角，7:尾数进位0.1)</param>
        /// <param name="d">原始值</param>
        /// <returns></returns>
        public static decimal ConvertToDecimal(int type ,decimal d)
        {
            // Starts as the input, so any type the switch does not list returns d unchanged.
            decimal ret = d;
            switch (type)
            {
                case 0:
                    // Rounds to two decimals with halves away from zero: 2.345 -> 2.35 and -2.345
                    // -> -2.35. The plain Math.Round overload would round halves to even instead.
                    ret =Math.Round(d, 2, MidpointRounding.AwayFromZero);
                    break;
                case 1:
                    // Floor moves toward negative infinity, so -2.3 becomes -3, not -2.
                    ret = Math.Floor (d);
                    break;
                case 2:
                    if (d>=0)
                    {
                        // Truncating after adding 0.5 rounds halves up to the next whole unit: 2.5
                        // -> 3, 2.4 -> 2. The int cast throws OverflowException outside the int
                        // range.
                        ret = (int)(d + 0.5M);
                    }
                    else
                    {
                        // For negatives the cast truncates toward zero after subtracting 0.5, so
                        // -2.5 -> -3 and -2.4 -> -2.
                        ret = (int)(d + (decimal)(-0.5));
                    }
                    break;
                case 3:
                     // Ceiling moves toward positive infinity: 2.1 -> 3 and -2.9 -> -2.
                     ret = Math.Ceiling(d);
                    break;
                case 4:
                     // Rounds up to the next tenth: 12.31 -> 12.4, and -12.31 -> -12.3.
                     ret = Math.Ceiling(d*10)/10;
                    break;
                case 5:
                     // Rounds down to the tenth: 12.39 -> 12.3, and -12.31 -> -12.4.
                     ret = Math.Floor(d*10)/10;
                    break;
                case 7:
                    // Rounds to one decimal with halves away from zero: 12.35 -> 12.4 and 12.34 ->
                    // 12.3.
                    ret = Math.Round(d,1, MidpointRounding.AwayFromZero);
                    break;
                default:
                    // Type 6 and any other unlisted type land here and return d as it is.
                    ret = d;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 获取商品的VIP价格
        /// </summary>
        /// <param name="goods_no"></param>
        /// <returns></returns>
        public static decimal GetMarkeyVipPrice(string goods_no)
        {
            StringBuilder sbSql = new StringBuilder();
            var factory = NewDbProviderFactory();
            OptionsBusiness bllOptions = new OptionsBusiness();
            // 0 is only a starting value. Every path below assigns val again before it is
            // returned.
            decimal val = 0.0M;
            string field=string.Empty;
            // The option is read before any connection opens. A null or unlisted value falls to
            // the default branch of the switch, because a switch on a null string takes the
            // default case.
            string MarkeyVipPriceType = bllOptions.GetValue("MarkeyVipPriceType");
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + DataBaseName;
                conn.Open();
                using (DbCommand dbCommand = conn.CreateCommand())
                {
                    // Both the labelled form and the bare number are accepted for each price
                    // level; level 1 maps to UnitPrice rather than a DpPrice column.
                    switch (MarkeyVipPriceType)
                    {
                        case "吊牌价1":
                        case "吊牌价":
                        case "1":
                            field = "UnitPrice";
                            break;
                        case "吊牌价2":
                        case "2":
                            field = "DpPrice2";
                            break;
                        case "吊牌价3":
                        case "3":
                            field = "DpPrice3";
                            break;
                        case "吊牌价4":
                        case "4":
                            field = "DpPrice4";
                            break;
                        case "吊牌价5":
                        case "5":
                            field = "DpPrice5";
                            break;
                        case "吊牌价6":
                        case "6":
                            field = "DpPrice6";
                            break;
                        case "吊牌价7":
                        case "7":
                            field = "DpPrice7";
                            break;
                        case "吊牌价8":
                        case "8":
                            field = "DpPrice8";
                            break;
                        case "吊牌价9":
                        case "9":
                            field = "DpPrice9";
                            break;
                        case "吊牌价10":
                        case "10":
                            field = "DpPrice10";
                            break;
                        case "吊牌价11":
                        case "11":
                            field = "DpPrice11";
                            break;
                        case "吊牌价12":
                        case "12":
                            field = "DpPrice12";
                            break;
                         default:
                            field = "";
                            break;
                    }
                    // An empty field means the option named no known price level, so no query
                    // runs.
                    if (!string.IsNullOrEmpty(field))
                    {
                        sbSql.Length = 0;
                        // The column name comes only from the fixed switch above, so it is safe to
                        // put it into the SQL text; the item number is passed as a parameter.
                        sbSql.AppendFormat("SELECT [{0}] AS MarkeyVipPrice ", field);
                        sbSql.AppendLine("FROM Goods A ");
                        // Goods_No has NOCASE collation, so the lookup ignores letter case in the
                        // item number.
                        sbSql.Append("WHERE Goods_No = @Goods_No");
                        dbCommand.CommandText = sbSql.ToString();
                        DbParameter parameter = dbCommand.CreateParameter();
                        parameter.ParameterName = "@Goods_No";
                        // A null goods_no becomes DBNull. Goods_No = NULL is never true in SQL, so
                        // no row comes back.
                        parameter.Value = (object)goods_no ?? DBNull.Value;
                        dbCommand.Parameters.Add(parameter);
                        // An unknown item makes ExecuteScalar return null, and the result depends
                        // on how ConvertService handles that.
                        val = ConvertService.ConvertToDecimal(dbCommand.ExecuteScalar());
                    }
                    else
                    {
                        // decimal.MinValue keeps the unrecognised-option case apart from a real
                        // price of 0 and from a found price.
                        val = decimal.MinValue;
                    }
                }
            }
            // Returns the looked-up price, the converted result of an empty lookup, or
            // decimal.MinValue when the option named no price column.
            return val;
        }
    }
}
