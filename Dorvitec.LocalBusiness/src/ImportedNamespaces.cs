// Namespaces that the sources import and from which they use nothing.
namespace Torvoza.Common.GenericCommon { }
namespace Torvoza.HcConfig.DataLayer { }
namespace Torvoza.ApplicationService { }
namespace Torvoza.GenericInterface.Utility { }
namespace Dorvitec.Common.Data.DbServices { }
namespace Dorvitec.Common.DataTypes { }
namespace Dorvitec.Common.Logging { }
namespace Dorvitec.Business.DataAdapter { }
namespace Dorvitec.Core { }
namespace Dorvitec.LocalBusiness.Utility { }
namespace Base.DAO { }
