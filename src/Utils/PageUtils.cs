/*
 * Lazily builds and caches one instance per page type from the Views namespace, each held in its
 * own static field and returned by a matching getter. The first call to a getter constructs the
 * page, and every later call returns that same object, so any state the page holds carries over
 * between uses. The getters share no state and can be called in any order.
 */
using ObroTia.Views;

namespace ObroTia.Utils
{
    /// <summary>
    /// 此类存储页面的全局变量，通过单例模式创建页面的全局变量。
    /// </summary>
    internal sealed class PageUtils
    {
        /// <summary>
        ///  UserLogin页面全局变量。
        /// </summary>
        private static UserLogin G_UserLogin;
        /// <summary>
        ///  顺序获取UserLogin页的唯一实例。
        /// </summary>        
        public static UserLogin GetPage_UserLogin()
        {
            // A null field means this page has not been requested yet. Nothing in this class
            // resets a cached field to null, so once it is set the stored page is reused.
            if (G_UserLogin == null)
            {
                G_UserLogin = new UserLogin();
            }
            return G_UserLogin;
        }


        /// <summary>
        ///  UserRegister页面全局变量。
        /// </summary>
        private static UserRegister G_UserRegister;
        /// <summary>
        ///  顺序获取UserRegister页的唯一实例。
        /// </summary>        
        public static UserRegister GetPage_UserRegister()
        {
            // The register page follows the same pattern: it is created on first request and kept
            // for later calls.
            if (G_UserRegister == null)
            {
                G_UserRegister = new UserRegister();
            }
            return G_UserRegister;
        }


        /// <summary>
        ///  TracePet页面全局变量。
        /// </summary>
        private static TracePet G_TracePet;
        /// <summary>
        ///  顺序获取TracePet页的唯一实例。
        /// </summary>
        public static TracePet GetPage_TracePet()
        {
            if (G_TracePet == null)
            {
                G_TracePet = new TracePet();
            }
            return G_TracePet;
        }


        /// <summary>
        ///  Tracks页面全局变量。
        /// </summary>
        private static Tracks G_Tracks;
        /// <summary>
        ///  顺序获取Tracks页的唯一实例。
        /// </summary>
        public static Tracks GetPage_Tracks()
        {
            // For example, if GetPage_Tracks is called twice, both calls get the same Tracks
            // object, so the second caller sees whatever the first left on it.
            if (G_Tracks == null)
            {
                G_Tracks = new Tracks();
            }
            return G_Tracks;
        }


        /// <summary>
        ///  ChatC2C页面全局变量。
        /// </summary>
        private static ChatC2C G_ChatC2C;
        /// <summary>
        ///  顺序获取ChatC2C页的唯一实例。
        /// </summary>
        public static ChatC2C GetPage_ChatC2C()
        {
            if (G_ChatC2C == null)
            {
                G_ChatC2C = new ChatC2C();
            }
            return G_ChatC2C;
        }


        /// <summary>
        ///  RemarkList页面全局变量。
        /// </summary>
        private static RemarkList G_RemarkList;
        /// <summary>
        ///  顺序获取RemarkList页的唯一实例。
        /// </summary>
        public static RemarkList GetPage_RemarkList()
        {
            // The remark list is built only when first asked for, not when the class loads.
            if (G_RemarkList == null)
            {
                G_RemarkList = new RemarkList();
            }
            return G_RemarkList;
        }

        /// <summary>
        ///  AllPetEncyc页面全局变量。
        /// </summary>
        private static AllPetEncyc G_AllPetEncyc;
        /// <summary>
        ///  顺序获取AllPetEncyc页的唯一实例。
        /// </summary>
        public static AllPetEncyc GetPage_AllPetEncyc()
        {
            // The encyclopedia page is also created once and then reused by later calls.
            if (G_AllPetEncyc == null)
            {
                G_AllPetEncyc = new AllPetEncyc();
            }
            return G_AllPetEncyc;
        }
    }
}
