/*
 * Carries a login outcome: IsSuccess flags the result and Reason holds the accompanying text. Both
 * are plain backing-field properties with no checks.
 */
namespace ObroTia.Models
{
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
            get { return _issuccess; }
            set { _issuccess = value; }
        }
    }
}
