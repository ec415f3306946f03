using Newtonsoft.Json;

namespace ObroTia.Models
{
    /// <summary>
    ///    类名：BindRelationModel
    ///    描述：绑定关系，模型层
    ///    修改时间: 2019.11.1
    /// </summary>        
    public class BindRelationModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string ID
        {
            // Links one pet to the collar identified by DeviceIMEI.
            get;
            set;
        }

        /// <summary>
        /// 宠物ID
        /// </summary>
        public string PetID
        {
            get;
            set;
        }

        /// <summary>
        /// 设备IMEI
        /// </summary>
        public string DeviceIMEI
        {
            get;
            set;
        }//end property
    }//end class BindRelationModel
}
