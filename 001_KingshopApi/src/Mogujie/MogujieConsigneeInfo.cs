using System;

namespace Kingshop.Api.Mogujie
{
    /// <summary>
    /// 收货人信息
    /// </summary>
    [Serializable]
    public class MogujieConsigneeInfo
    {

        //收货人地址
        public string receiverAddress { get; set; }

        //收货人区的名称
        public string receiverArea { get; set; }

        //收货人市的名称
        public string receiverCity { get; set; }

        //收货人手机号
        public string receiverMobile { get; set; }

        //收货人姓名
        public string receiverName { get; set; }

        //收货人座机号
        public string receiverPhone { get; set; }

        //收货人省的名称
        public string receiverProvince { get; set; }

        //收货人邮编
        public string receiverZip { get; set; }

    }
}
