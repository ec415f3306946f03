using System;

namespace ObroTia.Models
{
    /// <summary>
    ///    类名：PetEncycModel
    ///    描述：宠物百科Model
    ///    日期：2019/06/06
    /// </summary>   
    public class PetEncycModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 百科ID，约定，如:S00001
        /// </summary>
        public string EncycID { get; set; }

        /// <summary>
        /// 百科标题
        /// </summary>
        public string EncycTitle { get; set; }

        /// <summary>
        /// 跳转URL，如果非特殊情况，就输入字符1
        /// </summary>
        public string EncycURL { get; set; }

        /// <summary>
        /// 百科Content
        /// </summary>
        public string EncycContent { get; set; }

        /// <summary>
        /// 是否跳转
        /// </summary>
        public Boolean IsJump { get; set; }

        /// <summary>
        /// 是否重点推荐
        /// </summary>
        public Boolean IsFocus { get; set; }

        /// <summary>
        /// 标题图片
        /// </summary>
        public string TitlePic { get; set; }

        /// <summary>
        /// 添加人
        /// </summary>
        public string AddedUserID { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string AddedTime { get; set; }
    }//end class PetEncycModel
}
