using System;

namespace ObroTia.Models
{
    public class PetInfoModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public int ID
        {
            get;
            set;
        }

        /// <summary>
        /// PetID
        /// </summary>
        public Guid PetID
        {
            // This class uses Guid and int keys, while PetModel uses string IDs, so converting
            // between them needs explicit parsing.
            get;
            set;
        }

        /// <summary>
        /// 昵称
        /// </summary>
        public string PetName
        {
            get;
            set;
        }

        /// <summary>
        /// 性别：Female女，Male雄，Unknown未知
        /// </summary>
        public string Gender
        {
            // Expected to be Female, Male or Unknown.
            get;
            set;
        }

        /// <summary>
        /// 头像URL
        /// </summary>
        public string AvatarUrl
        {
            get;
            set;
        }

        /// <summary>
        /// 出生日期
        /// </summary>
        public DateTime Birthday
        {
            // A default DateTime (year 1) means no birthday has been set.
            get;
            set;
        }

        /// <summary>
        /// 年龄
        /// </summary>
        public int YearsOld
        {
            // Stored separately from Birthday, so the two can disagree unless the caller keeps
            // them in step.
            get;
            set;
        }

        /// <summary>
        /// 宠物种类
        /// </summary>
        public string Species
        {
            get;
            set;
        }

        /// <summary>
        /// 宠物身高
        /// </summary>
        public float PetHeight
        {
            get;
            set;
        }

        /// <summary>
        /// 宠物体重
        /// </summary>
        public float PetWeight
        {
            get;
            set;
        }

        /// <summary>
        /// 宠物生活区域
        /// </summary>
        public string LiveArea
        {
            get;
            set;
        }

        /// <summary>
        /// 宠物最后位置
        /// </summary>
        public string CurrentGeoPos
        {
            get;
            set;
        }

        /// <summary>
        /// Stealthy
        /// </summary>
        public bool Stealthy
        {
            get;
            set;
        }

        /// <summary>
        /// 设备 SN
        /// </summary>
        public string DeviceSN
        {
            get;
            set;
        }

        /// <summary>
        /// 设备状态： home, track, walk
        /// </summary>
        public string DeviceStatus
        {
            // Expected to hold one of the constants in DeviceStatus, and they must match exactly.
            get;
            set;
        }

        /// <summary>
        /// DeviceIMEI
        /// </summary>
        public string DeviceIMEI
        {
            get;
            set;
        }

        /// <summary>
        /// 性格
        /// </summary>
        public string Labels
        {
            get;
            set;
        }

        /// <summary>
        /// 设备绑定者ID
        /// </summary>
        public Guid UserID
        {
            get;
            set;
        }

        /// <summary>
        /// 绑定时间
        /// </summary>
        public DateTime RegisterTime
        {
            get;
            set;
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark
        {
            get;
            set;
        }
    }//end class PetInfoModel
}
