/*
 * Handles liking a moment and opening tapped pictures in a full-screen photo browser. The like
 * button changes its icon and passes the moment ID from its CommandParameter to LikeIt. LikeIt
 * fetches the moment to find its owner, posts a remark addressed to that owner, and on success
 * resets the shared AppGlobalState.RemarkListLoaded flag. Both tap handlers find the enclosing
 * carousel, turn its pictures into a photo list, and open the browser at the picture currently
 * showing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObroTia.Views;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObroTia.Utils;
using Stormlion.PhotoBrowser;
using Xamarin.Essentials;
using System.Collections.ObjectModel;
using ObroTia.Global;
using ObroTia.Models;

namespace ObroTia.Views
{
    public partial class FriendsCircle : ContentPage
    {
        private void LikeIt(string MomentsID)
        {
            // The moment is fetched first because its LoginName becomes the ToAccount of the
            // remark; a null result ends the method before anything is posted.
            var objMoment = WebAPI.CallGetWebAPI("GetMoment", $"?MomentsID={MomentsID}", "GET");
            if (objMoment == null)
            {
                return;
            }

            string strToAccount = objMoment["LoginName"].ToString();
            string strFromAccount = string.Empty;

            // Sender details come from Preferences and default to an empty string when nothing is
            // stored.
            string strPhoneNumber = Preferences.Get("LoginUser_PhoneNumber", "");
            string strLoginName = Preferences.Get("LoginName", "");
            string strCondition = $"?phoneNumber={strPhoneNumber}";

            var LiMomentsID = AppGlobalState.CurrMomentsID;

            JObject jobjReqData = new JObject();
            jobjReqData.Add("PhoneNumber", strPhoneNumber);
            jobjReqData.Add("MsgContent", "点了个赞");
            jobjReqData.Add("MsgType", "TIMTextElem");
            jobjReqData.Add("MsgMatter", "LikeIt");
            jobjReqData.Add("FromAccount", strLoginName);
            jobjReqData.Add("ToAccount", strToAccount);
            // Guid.Parse throws a FormatException if the ID is not a GUID string, so nothing is
            // posted in that case.
            jobjReqData.Add("MomentsID", Guid.Parse(MomentsID));

            var objApiResult = WebAPI.CallPostWebAPI("AddRemark", "POST", jobjReqData);
            // The IsSuccess flag in the response decides whether the shared state below is
            // changed.
            bool IsSuccess = (bool)objApiResult["IsSuccess"];
            if (IsSuccess)
            {
                // Setting the shared flag to false means any code that checks it treats the
                // remarks as not yet loaded.
                AppGlobalState.RemarkListLoaded = false;
                var m = AppGlobalState.MomentsModelList.SingleOrDefault(p => p.MomentsID == MomentsID);
            }

        }

        private void imgbtnLikeIt_Clicked(object sender, EventArgs e)
        {
            ImageButton imgbtnLikeIt = (ImageButton)sender;
            // The heart icon is set before the request runs, so it shows even when the moment
            // lookup or the post does not succeed.
            imgbtnLikeIt.Source = ImageSource.FromFile("heart.png");
            string strMomentsID = imgbtnLikeIt.CommandParameter.ToString();
            LikeIt(strMomentsID);

        }

        private void lvDiscoveryMomentsList_Refreshing(object sender, EventArgs e)
        {
            // Pull-to-refresh passes the stored G_LastNewDiscoveryTime value to
            // LoadNewDiscoveryMoments.
            LoadNewDiscoveryMoments(G_LastNewDiscoveryTime);
        }

        private void imgMomentTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Image imgSelected = (Image)sender;
            var TappedPicUrl = ((TapGestureRecognizer)imgSelected.GestureRecognizers[0]).CommandParameter;
            var SourceURI = imgSelected.Source.ToString();
            // The image must sit two parents below a CarouselViewControl whose ItemsSource is an
            // ObservableCollection<PicModel>; otherwise the as casts give null and the next lines
            // throw.
            CarouselView.FormsPlugin.Abstractions.CarouselViewControl carousePicView = imgSelected.Parent.Parent as CarouselView.FormsPlugin.Abstractions.CarouselViewControl;
            ObservableCollection<PicModel> PicModels = (carousePicView.ItemsSource as ObservableCollection<PicModel>);
            // The carousel position becomes StartIndex, so with three pictures and the second one
            // showing, Position is 1 and the browser opens on photo 1.
            var CurrPosition = carousePicView.Position;

            List<Photo> photos = new List<Photo>();
            // Photos keep the carousel's order so that its positions match the browser's indices.
            for (var i = 0; i < PicModels.Count; i++)
            {
                Photo photo = new Photo();
                photo.Title = PicModels[i].Titile;
                photo.URL = PicModels[i].PicUrl;
                photos.Add(photo);
            }
            var photoBrowser = new Stormlion.PhotoBrowser.PhotoBrowser()
            {
                Photos = photos,
                ActionButtonPressed = (index) => PhotoBrowser.Close(),
                EnableGrid = false,
                StartIndex = CurrPosition
            };
            photoBrowser.Show();

        }
        /// <summary>
        /// Does the same for images in the discovery list, with the same parent layout and
        /// ItemsSource requirements.
        /// </summary>
        private void imgDiscoveryMomentTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Image imgSelected = (Image)sender;
            var TappedPicUrl = ((TapGestureRecognizer)imgSelected.GestureRecognizers[0]).CommandParameter;
            var SourceURI = imgSelected.Source.ToString();
            CarouselView.FormsPlugin.Abstractions.CarouselViewControl carousePicView = imgSelected.Parent.Parent as CarouselView.FormsPlugin.Abstractions.CarouselViewControl;
            ObservableCollection<PicModel> PicModels = (carousePicView.ItemsSource as ObservableCollection<PicModel>);
            var CurrPosition = carousePicView.Position;

            List<Photo> photos = new List<Photo>();
            for (var i = 0; i < PicModels.Count; i++)
            {
                Photo photo = new Photo();
                photo.Title = PicModels[i].Titile;
                photo.URL = PicModels[i].PicUrl;
                photos.Add(photo);
            }
            var photoBrowser = new Stormlion.PhotoBrowser.PhotoBrowser()
            {
                Photos = photos,
                ActionButtonPressed = (index) => PhotoBrowser.Close(),
                EnableGrid = false,
                StartIndex = CurrPosition
            };
            photoBrowser.Show();
        }
    }
}
