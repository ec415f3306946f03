namespace ObroTia.Models
{
    public class VaccinumModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string ID
        {
            get;
            set;
        }

        /// <summary>
        /// 疫苗ID
        /// </summary>
        public string VaccinumID
        {
            get;
            set;
        }

        /// <summary>
        /// 疫苗名称
        /// </summary>
        public string VaccinumName
        {
            get;
            set;
        }

        /// <summary>
        /// 宠物名称
        /// </summary>
        public string PetName
        {
            get;
            set;
        }

        /// <summary>
        /// 手机号
        /// </summary>
        public string PhoneNumber
        {
            get;
            set;
        }

        /// <summary>
        /// 登录名
        /// </summary>
        public string LoginName
        {
            get;
            set;
        }

        /// <summary>
        /// 疫苗接种日期
        /// </summary>
        public string VaccinumDate
        {
            // Stored as text, with a date format that is set by whoever writes it.
            get;
            set;
        }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string AddedTime
        {
            get;
            set;
        }

    }
}
