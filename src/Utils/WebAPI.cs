/*
 * Manages the signed-in user's friend lists through a remote JSON web API, and provides the
 * blocking HTTP helpers behind those calls. The signed-in identity comes from the
 * Xamarin.Essentials Preferences keys "UserID" and "LoginUser_PhoneNumber". UserUtils reads
 * profiles with WebAPI.CallGetWebAPI and writes them with CallPostWebAPI. A friend list lives on
 * the server as one string of phone numbers, each followed by '|'. Reads split that string and
 * drop the trailing empty piece, adds append "number|", and deletes cut out a "|number|" segment.
 * Each WebAPI helper sends one synchronous HttpWebRequest, prefixing App.WebAPIURL except in the
 * third-party overloads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObroTia.Utils
{
    /// <summary>
    /// Stateless helpers whose only shared state is the Preferences store, so every result depends
    /// on which user is currently signed in.
    /// </summary>
    internal sealed class UserUtils
    {
        /// <summary>
        /// Both keys default to "", so when neither is stored the empty strings compare equal and
        /// this returns true.
        /// </summary>
        public static bool IsCurrentViewUserIsMe()
        {

            string logined_UserID = Preferences.Get("UserID", "");
            if (Preferences.Get("CurrViewUserID", "") == logined_UserID)
            { return true; }
            return false;
        }

        /// <summary>
        /// Checks one direction only: whether UserPhoneNumber is in the signed-in user's own list,
        /// fetched by UserID.
        /// </summary>
        public static bool IsMyFriend(string UserPhoneNumber)
        {
            var UserInfo = GetUserInfoDetail(Preferences.Get("UserID", ""));
            string friendList = UserInfo["AddedFriends"].ToString();
            if (!string.IsNullOrEmpty(friendList))
            {
                // Splitting "111|222|" gives ["111","222",""]; removing the last element's value
                // drops the empty tail so it cannot match an empty argument.
                var friends = friendList.Split('|').ToList();
                friends.Remove(friends.Last());
                return friends.Contains(UserPhoneNumber);
            }
            else return false;
        }
        /// <summary>
        /// Checks the reverse direction: whether the signed-in user's number appears in the other
        /// user's list, fetched by that user's phone number.
        /// </summary>
        public static bool IsUsersFriend(string UserPhoneNumber)
        {
            string MyPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            var UserInfo = GetUserInfoByPhoneNumber(UserPhoneNumber);
            string friendList = UserInfo["AddedFriends"].ToString();
            if (!string.IsNullOrEmpty(friendList))
            {
                var friends = friendList.Split('|').ToList();
                friends.Remove(friends.Last());
                return friends.Contains(MyPhoneNumber);
            }
            else return false;
        }

        public static JObject GetUserInfoDetail(string UserID)
        {
            return WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + UserID);
        }

        public static JObject GetUserInfoByPhoneNumber(string PhoneNumber)
        {
            return WebAPI.CallGetWebAPI("GetUserInfoByPhoneNumber", "?phoneNumber=" + PhoneNumber);
        }

        public static bool AgreeFriendRequest(string UserPhoneNumber)
        {

            string MsgContent = "";
            string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");

            // Also decides whether the FriendAgree notice is sent, since it is posted only when
            // the signed-in side was missing.
            bool IsMyFriend = UserUtils.IsMyFriend(UserPhoneNumber); //好友请求是否已经通过
            bool IsUsersFriend = UserUtils.IsUsersFriend(UserPhoneNumber); //是否出现在了对方的好友列表里，则要加一；

            if (!IsUsersFriend)
            {
                UserUtils.AddUsersFriend(UserPhoneNumber);
            }
            if (!IsMyFriend)
            {
                UserUtils.AddMyFriend(UserPhoneNumber);
                // Same AddMsg payload shape as AddMyFriendRequest; only MsgMatter differs
                // ("FriendAgree" here).
                var PostData = new JObject();
                PostData.Add("PhoneNumber", PhoneNumber);
                PostData.Add("MsgContent", MsgContent);
                PostData.Add("MsgType", "TIMTextElem");
                PostData.Add("MsgMatter", "FriendAgree");
                PostData.Add("FromAccount", PhoneNumber);
                PostData.Add("ToAccount", UserPhoneNumber);
                PostData.Add("MomentsID", Guid.Empty);
                WebAPI.CallPostWebAPI("AddMsg", "POST", PostData);
            }
            // False is returned only when both directions already existed before this call.
            if (IsUsersFriend && IsMyFriend)
            {
                return false; //已经成为好友，这个成功不通知
            }
            return true;
        }

        /// <summary>
        /// Only posts a "FriendAdd" message and changes no friend list. The result is the server's
        /// IsSuccess flag, and a response without that field makes the bool cast throw rather than
        /// return false.
        /// </summary>
        public static bool AddMyFriendRequest(string UserPhoneNumber)
        {
            string MsgContent = "";
            string MsgMatter = "FriendAdd";
            string PhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            var PostData = new JObject();
            PostData.Add("PhoneNumber", PhoneNumber);
            PostData.Add("MsgContent", MsgContent);
            PostData.Add("MsgType", "TIMTextElem");
            PostData.Add("MsgMatter", MsgMatter);
            PostData.Add("FromAccount", PhoneNumber);
            PostData.Add("ToAccount", UserPhoneNumber);
            PostData.Add("MomentsID", Guid.Empty);
            if ((bool)WebAPI.CallPostWebAPI("AddMsg", "POST", PostData)["IsSuccess"])
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Read-modify-write of the signed-in user's list; it needs both preference keys and
        /// returns false if either is empty. It appends without checking for duplicates, so callers
        /// check IsMyFriend first, as AgreeFriendRequest does.
        /// </summary>
        public static bool AddMyFriend(string UserPhoneNumber)
        {
            string MyNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            if (MyNumber == "")
            {
                return false;
            }
            string MyUserID = Preferences.Get("UserID", "");
            if (MyUserID == "")
            {
                return false;
            }

            var UserInfo = UserUtils.GetUserInfoDetail(MyUserID);
            string myFriend = (string)UserInfo["AddedFriends"];
            // Example: "111|" plus "222" gives "111|222|". A null list concatenates as empty,
            // giving "222|".
            myFriend = myFriend + UserPhoneNumber + "|";
            // The fetched profile object is reused as the request body, cleared so only
            // PhoneNumber and AddedFriends are sent to UpdateUserFriendList.
            UserInfo.RemoveAll();
            UserInfo.Add("PhoneNumber", MyNumber);
            UserInfo.Add("AddedFriends", myFriend);
            if ((bool)WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", UserInfo)["IsSuccess"])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the signed-in user's number into the other user's list, located by that user's
        /// phone number. Only the signed-in phone number is required here, not the UserID.
        /// </summary>
        public static bool AddUsersFriend(string UserPhoneNumber)
        {
            string myNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            if (myNumber == "")
            {
                return false;
            }
            var UserInfo = UserUtils.GetUserInfoByPhoneNumber(UserPhoneNumber);
            string myFriend = (string)UserInfo["AddedFriends"];
            myFriend = myFriend + myNumber + "|";
            UserInfo.RemoveAll();
            UserInfo.Add("PhoneNumber", UserPhoneNumber);
            UserInfo.Add("AddedFriends", myFriend);
            if ((bool)WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", UserInfo)["IsSuccess"])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the entry from the signed-in user's list only; the other user's list is left
        /// unchanged.
        /// </summary>
        public static bool DeleteMyFriend(string UserPhoneNumber)
        {
            string MyNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            if (MyNumber == "")
            {
                return false;
            }
            string MyUserID = Preferences.Get("UserID", "");
            if (MyUserID == "")
            {
                return false;
            }
            var UserInfo = WebAPI.CallGetWebAPI("GetUserInfoDetail", "?UserID=" + MyUserID);
            string myFriend = UserInfo["AddedFriends"].ToString();
            // The leading '|' lets the first entry match too. Example with "111|222|333|" and 222:
            // "|111|222|333|" becomes "|111|333|", and Substring(1) gives "111|333|". Replace
            // removes every matching entry.
            myFriend = ("|" + myFriend).Replace(("|" + UserPhoneNumber + "|"), "|").Substring(1);
            var PostData = new JObject();
            PostData.Add("PhoneNumber", MyNumber);
            PostData.Add("AddedFriends", myFriend);
            if ((bool)WebAPI.CallPostWebAPI("UpdateUserFriendList", "POST", PostData)["IsSuccess"])
            {
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Carries a Reason string and an IsSuccess flag, the same shape as UserLoginReturn.
    /// </summary>
    public class UserLoginSend
    {
        private string _reason;
        private bool _issuccess;

        public string Reason
        {
            get
            {
                return _reason;
            }
            set
            {
                _reason = value;
            }
        }
        public bool IsSuccess
        {
            get
            {
                return _issuccess;
            }
            set
            {
                _issuccess = value;
            }
        }


    }
    /// <summary>
    /// Same two properties as UserLoginSend.
    /// </summary>
    public class UserLoginReturn
    {
        private string _reason;
        private bool _issuccess;

        public string Reason
        {
            get
            {
                return _reason;
            }
            set
            {
                _reason = value;
            }
        }
        public bool IsSuccess
        {
            get
            {
                return _issuccess;
            }
            set
            {
                _issuccess = value;
            }
        }


    }
    /// <summary>
    /// Each method builds one HttpWebRequest and blocks until the whole response is read.
    /// HttpWebRequest raises WebException for non-success HTTP statuses, so errors surface as
    /// exceptions rather than return values.
    /// </summary>
    internal sealed class WebAPI
    { 
        /// <summary>
        /// 调用本公司系统提供的Web API
        /// </summary>
        /// <param name="WebAPIPath">Web API路径</param>
        /// <param name="Method">调用什么方法</param>
        /// <param name="PostData">提交之数据</param>
        public static JObject CallPostWebAPI(string WebAPIPath, string Method, JObject PostData)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(App.WebAPIURL + WebAPIPath); httpWebRequest.Method = Method;
            // ContentLength must be the UTF-8 byte count, not the character count, because
            // non-ASCII text such as "好" takes three bytes.
            var data = PostData.ToString(); byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
            httpWebRequest.ContentType = "application/json; charset=utf-8"; httpWebRequest.ContentLength = byteData.Length;
            // The request stream is written and closed before GetResponse, which sends the
            // request.
            using (Stream stream = httpWebRequest.GetRequestStream()) { stream.Write(byteData, 0, byteData.Length); }
            // The body is parsed as a single JSON object; a top-level array or invalid JSON
            // throws.
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            { return JsonConvert.DeserializeObject<JObject>(new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd()); }
        }
        /// <summary>
        /// 调用本公司系统提供的Web API
        /// </summary>
        /// <param name="WebAPIPath">Web API路径</param>
        /// <param name="Method">调用什么方法</param>
        /// <param name="PostData">提交之数据</param>
        public static string CallPostWebAPI_String(string WebAPIPath, string Method, JObject PostData)
        {
            // Same request as CallPostWebAPI, but the raw response text is returned unparsed.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(App.WebAPIURL + WebAPIPath); httpWebRequest.Method = Method;
            var data = PostData.ToString(); byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
            httpWebRequest.ContentType = "application/json; charset=utf-8"; httpWebRequest.ContentLength = byteData.Length;
            using (Stream stream = httpWebRequest.GetRequestStream()) { stream.Write(byteData, 0, byteData.Length); }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            { return new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd(); }
        }
        /// <summary>
        /// 调用本公司系统提供的Web API
        /// </summary>
        public static JObject CallGetWebAPI(string WebAPIPath, string Parameter, string Method = "GET")
        {
            // Parameter is appended as-is, so it must carry its own leading '?' and any escaping;
            // UserUtils passes "?UserID=" + id.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(App.WebAPIURL + WebAPIPath + Parameter); httpWebRequest.Method = Method;
            // ContentType is set only for GET and POST, and no body is written even for POST.
            if (Method == "GET") { httpWebRequest.ContentType = "text/html;charset=UTF-8"; }
            if (Method == "POST") { httpWebRequest.ContentType = "application/json;charset=UTF-8"; }
            // The cast to JObject throws InvalidCastException if the response is a JSON array or a
            // primitive.
            using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
            { return (JObject)JsonConvert.DeserializeObject(new StreamReader(response.GetResponseStream()).ReadToEnd()); }
        }
        /// <summary>
        /// 调用本公司系统提供的Web API
        /// </summary>
        public static string CallGetWebAPI_String(string WebAPIPath, string Parameter, string Method = "GET")
        {
            // String variant of CallGetWebAPI; ContentType is fixed whatever Method is.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(App.WebAPIURL + WebAPIPath + Parameter); httpWebRequest.Method = Method;
            httpWebRequest.ContentType = "text/html;charset=UTF-8";
            using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
            { return new StreamReader(response.GetResponseStream()).ReadToEnd(); }
        }

        /// <summary>
        /// 调用本公司系统提供的Web API
        /// </summary>
        public static JObject CallDeleteWebAPI(string WebAPIPath, string Parameter, string Method = "Delete")
        {
            // Method is sent exactly as given, defaulting to the literal in the signature.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(App.WebAPIURL + WebAPIPath + Parameter); httpWebRequest.Method = Method;
            httpWebRequest.ContentType = "text/html;charset=UTF-8";
            using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
            { return (JObject)JsonConvert.DeserializeObject(new StreamReader(response.GetResponseStream()).ReadToEnd()); }
        }

        /// <summary>
        /// 调用第三方(非本公司)系统提供的Web API
        /// </summary>
        /// <param name="WebAPIPath">Web API路径</param>
        /// <param name="Method">调用什么方法</param>
        /// <param name="PostData">提交之数据</param>
        public static JObject CallPostThirdPartWebAPI(string WebAPIPath, string Method, JObject PostData)
        {
            // WebAPIPath is the full URL here, with no App.WebAPIURL prefix.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(WebAPIPath); httpWebRequest.Method = Method;
            var data = PostData.ToString(); byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
            httpWebRequest.ContentType = "application/json; charset=utf-8"; httpWebRequest.ContentLength = byteData.Length;
            using (Stream stream = httpWebRequest.GetRequestStream()) { stream.Write(byteData, 0, byteData.Length); }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            { return JsonConvert.DeserializeObject<JObject>(new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd()); }
        }
        /// <summary>
        /// 调用第三方(非本公司)系统提供的Web API
        /// </summary>
        /// <param name="WebAPIPath">Web API路径</param>
        /// <param name="Method">调用什么方法</param>
        /// <param name="PostData">提交之数据</param>
        public static JObject CallPostThirdPartWebAPI(string WebAPIPath, string Method, string Authorization, JObject PostData)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(WebAPIPath); httpWebRequest.Method = Method;
            // The header value is sent as given, so the caller supplies the complete credential
            // string, including any scheme prefix.
            httpWebRequest.Headers.Add("Authorization", Authorization);
            var data = PostData.ToString(); byte[] byteData = UTF8Encoding.UTF8.GetBytes(data);
            httpWebRequest.ContentType = "application/json; charset=utf-8"; httpWebRequest.ContentLength = byteData.Length;
            using (Stream stream = httpWebRequest.GetRequestStream()) { stream.Write(byteData, 0, byteData.Length); }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            { return JsonConvert.DeserializeObject<JObject>(new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd()); }
        }
    }
}
