// Stand-in for Stormlion.PhotoBrowser (a full-screen photo viewer). Show() pushes a small page modally:
// title "n / count", the photo and its title, previous/next, and the action button that calls
// ActionButtonPressed with the photo's index; Close() takes it away. The grid view (EnableGrid) is not drawn.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Stormlion.PhotoBrowser
{
    public class Photo
    {
        public string Title { get; set; }
        public string URL { get; set; }
    }

    public class PhotoBrowser
    {
        public List<Photo> Photos { get; set; }
        public Action<int> ActionButtonPressed { get; set; }
        public bool EnableGrid { get; set; }
        public int StartIndex { get; set; }

        public void Show()
        {
            Application.Current.MainPage.Navigation.PushModalAsync(new PhotoBrowserPage(this));
        }

        public static void Close()
        {
            var navigation = Application.Current.MainPage.Navigation;
            var modals = navigation.ModalStack;
            if (modals.Count > 0 && modals[modals.Count - 1] is PhotoBrowserPage)
                navigation.PopModalAsync();
        }
    }

    class PhotoBrowserPage : ContentPage
    {
        readonly PhotoBrowser browser;
        readonly Label lblTitle = new Label { StyleId = "lblTitle" };
        readonly Image imgPhoto = new Image { StyleId = "imgPhoto", Aspect = Aspect.AspectFit };
        readonly Button btnPrev = new Button { StyleId = "btnPrev", Text = "<" };
        readonly Button btnNext = new Button { StyleId = "btnNext", Text = ">" };
        readonly Button btnAction = new Button { StyleId = "btnAction", Text = "..." };
        int index;

        public PhotoBrowserPage(PhotoBrowser browser)
        {
            this.browser = browser;
            btnPrev.Clicked += (s, e) => ShowPhoto(index - 1);
            btnNext.Clicked += (s, e) => ShowPhoto(index + 1);
            btnAction.Clicked += (s, e) => browser.ActionButtonPressed?.Invoke(index);
            Content = new StackLayout
            {
                Children = { btnAction, imgPhoto, lblTitle, new StackLayout { Orientation = StackOrientation.Horizontal, Children = { btnPrev, btnNext } } }
            };
            ShowPhoto(browser.StartIndex);
        }

        void ShowPhoto(int i)
        {
            var photos = browser.Photos;
            if (i < 0 || i >= photos.Count) return;
            index = i;
            Title = (i + 1) + " / " + photos.Count;
            imgPhoto.Source = photos[i].URL;
            lblTitle.Text = photos[i].Title;
        }
    }
}
