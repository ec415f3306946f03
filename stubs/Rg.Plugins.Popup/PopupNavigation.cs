// Stand-in for Rg.Plugins.Popup's popup navigation service: the stack of popups shown over the app's pages.
// The phone stand-in reads PopupStack to show the top popup and to send it Appearing/Disappearing.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        readonly List<PopupPage> stack = new List<PopupPage>();

        /// <summary>The popups shown, bottom first; the last one is on top.</summary>
        public IReadOnlyList<PopupPage> PopupStack => stack;

        /// <summary>Shows a popup over everything. There is nothing to animate here, the hooks run either way.</summary>
        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            page.Parent = Application.Current;
            await page.AppearingAnimationBegin();
            stack.Add(page);
            await page.AppearingAnimationEnd();
        }

        /// <summary>Closes the popup on top.</summary>
        public async Task PopAsync(bool animate = true)
        {
            if (stack.Count > 0)
                await Remove(stack[stack.Count - 1]);
        }

        /// <summary>Closes every popup, the top one first.</summary>
        public async Task PopAllAsync(bool animate = true)
        {
            while (stack.Count > 0)
                await Remove(stack[stack.Count - 1]);
        }

        async Task Remove(PopupPage page)
        {
            await page.DisappearingAnimationBegin();
            stack.Remove(page);
            await page.DisappearingAnimationEnd();
            page.Parent = null;
        }
    }
}
