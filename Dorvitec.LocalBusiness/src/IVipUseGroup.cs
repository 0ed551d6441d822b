using System.Collections.Generic;

namespace Dorvitec.LocalBusiness
{
    /// <summary>
    /// 是否符合储值卡适用门店的设定
    /// </summary>
    public interface IVipUseGroup
    {

        /// <summary>
        /// 是否符合储值卡适用门店的设定
        /// </summary>
        /// <param name="vip">储值卡号</param>
        /// <param name="customer_id">门店编号</param>
        /// <param name="data">储值卡信息</param>
        /// <returns>true：符合，false：不符合</returns>
        bool IsAccordVipUseGroup(string vip, string customer_id, Dictionary<string, object> data);
    }
}
