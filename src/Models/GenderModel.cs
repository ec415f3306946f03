/*
 * Wraps a single Gender string in a settable property.
 */
namespace ObroTia.Models
{
    public class GenderModel
    {
        public string Gender
        {
            get;
            set;
        }
    }
}
