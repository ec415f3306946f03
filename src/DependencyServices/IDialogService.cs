/*
 * Interface whose implementers show the given tips string to the user.
 */
namespace ObroTia.DependencyServices
{
    public interface IDialogService
    {
        void ShowTips(string tips);
    }
}
