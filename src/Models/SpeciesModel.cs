/*
 * Wraps a single Species string in a settable property.
 */
namespace ObroTia.Models
{
    public class SpeciesModel
    {
        public string Species
        {
            get; set;
        }
    }
}
