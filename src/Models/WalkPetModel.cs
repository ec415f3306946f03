namespace ObroTia.Models
{
    public class WalkPetModel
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
        /// 散步ID
        /// </summary>
        public string WalkPetID
        {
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
        /// 宠物散步计划时间
        /// </summary>
        public string WalkPetTime
        {
            // Stored as text, so schedule comparisons need parsing first.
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
