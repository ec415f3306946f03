using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using SkiaSharp;
using Newtonsoft.Json;
using ImageCircle.Forms.Plugin.Abstractions;
using CarouselView.FormsPlugin.Abstractions;

namespace ObroTia.Views
{
#if OTHER_APP_VERSION // the class carries [XamlCompilation] once, in FriendsCircle.xaml.cs
    [XamlCompilation(XamlCompilationOptions.Compile)]
#endif
    public partial class FriendsCircle : ContentPage
    {
#if OTHER_APP_VERSION // another version's constructor (cloud feed); FriendsCircle.xaml.cs has this app's
        /// <summary>
        /// Loads the public feed once on construction, through the cached path when a cached list
        /// exists.
        /// </summary>
        public FriendsCircle()
        {
            InitializeComponent();
            // 刷新
            refreshData(false);
        }
#endif

        /// <summary>
        /// 朋友圈动态的单元格
        /// </summary>
        private ViewCell CreateMomentCell(DataTemplate picTemplate)
        {
            // There are seven columns: 10 | 60 | 60 | 30 | 60 | * | 10. Rows are 50 and 30 for the
            // header, Auto for the text, Auto for the photos, and 40 for the action bar. Column
            // indexes used below refer to this order.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            // 头像
            double headSize = Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.iOS ? 60d : 0d;
            CircleImage btnMyHead = new CircleImage
            {
                Margin = new Thickness(0, 10, 0, 0),
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = headSize,
                HeightRequest = headSize
            };
            btnMyHead.SetBinding(Image.SourceProperty, "AvatarUrl");
            Grid.SetColumn(btnMyHead, 1);
            // Spanning rows 0 and 1 gives the avatar 50 + 30 = 80 points of height.
            Grid.SetRowSpan(btnMyHead, 2);
            grid.Children.Add(btnMyHead);

            // This transparent 60x60 button sits on top of the circular avatar in the same cell
            // and rows, so taps on the avatar reach Button_Clicked. CornerRadius 30 keeps the
            // tappable shape round.
            Button btnHead = new Button
            {
                Text = "",
                WidthRequest = 60,
                HeightRequest = 60,
                CornerRadius = 30,
                BackgroundColor = Color.Transparent
            };
            Grid.SetRow(btnHead, 0);
            Grid.SetColumn(btnHead, 1);
            Grid.SetRowSpan(btnHead, 2);
            btnHead.Clicked += Button_Clicked;
            // The poster's UserID travels as CommandParameter. Button_Clicked uses it to choose
            // between the own profile and another owner's profile.
            btnHead.SetBinding(Button.CommandParameterProperty, "UserID");
            grid.Children.Add(btnHead);

            Label lblNickName = new Label
            {
                Margin = new Thickness(15, 20, 0, 0),
                TextColor = Color.FromHex("#333333"),
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 30,
                BackgroundColor = Color.Transparent
            };
            lblNickName.SetBinding(Label.TextProperty, "NickName");
            Grid.SetRow(lblNickName, 0);
            Grid.SetColumn(lblNickName, 2);
            // Spanning columns 2 to 4 gives the name 60 + 30 + 60 = 150 points before the star
            // column.
            Grid.SetColumnSpan(lblNickName, 3);
            grid.Children.Add(lblNickName);

            Label lblAddedTime = new Label
            {
                Margin = new Thickness(15, 0, 0, 0),
                TextColor = Color.FromHex("#8E8E8E"),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                BackgroundColor = Color.Transparent
            };
            lblAddedTime.SetBinding(Label.TextProperty, "AddedTime");
            Grid.SetRow(lblAddedTime, 1);
            Grid.SetColumn(lblAddedTime, 2);
            Grid.SetColumnSpan(lblAddedTime, 4);
            grid.Children.Add(lblAddedTime);

            Label lblMomentsText = new Label
            {
                Margin = new Thickness(0, 10, 0, 0),
                TextColor = Color.FromHex("#222222"),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.Transparent
            };
            lblMomentsText.SetBinding(Label.TextProperty, "MomentsText");
            Grid.SetRow(lblMomentsText, 2);
            Grid.SetColumn(lblMomentsText, 1);
            Grid.SetColumnSpan(lblMomentsText, 5);
            grid.Children.Add(lblMomentsText);

            // 图片轮播
            CarouselViewControl cvPics = new CarouselViewControl
            {
                Position = 0,
                HeightRequest = 300,
                Margin = new Thickness(0, 10, 0, 0),
                FlowDirection = FlowDirection.LeftToRight,
                ShowIndicators = true,
                IndicatorsTintColor = Color.White,
                CurrentPageIndicatorTintColor = Color.FromHex("#96C5E3"),
                ItemTemplate = picTemplate
            };
            cvPics.SetBinding(CarouselViewControl.ItemsSourceProperty, "ImagesList");
            Grid.SetRow(cvPics, 3);
            Grid.SetColumn(cvPics, 0);
            // Spans all seven columns, margins included, so photos run edge to edge.
            Grid.SetColumnSpan(cvPics, 7);
            grid.Children.Add(cvPics);

            ImageButton imgbtnRemark = new ImageButton
            {
                Source = "remark.png",
                Aspect = Aspect.AspectFill,
                Margin = new Thickness(0, 5, 0, 0),
                HeightRequest = 25,
                WidthRequest = 25,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetRow(imgbtnRemark, 4);
            Grid.SetColumn(imgbtnRemark, 1);
            // The comment icon and the "···" button both carry MomentsID and open the same comment
            // prompt.
            imgbtnRemark.SetBinding(ImageButton.CommandParameterProperty, "MomentsID");
            imgbtnRemark.Clicked += ImgbtnRemark_Clicked;
            grid.Children.Add(imgbtnRemark);

            Label lblRemarkCount = new Label
            {
                Margin = new Thickness(0, 5, 0, 0),
                TextColor = Color.FromHex("#333333"),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                BackgroundColor = Color.Transparent
            };
            lblRemarkCount.SetBinding(Label.TextProperty, "RemarkCount");
            Grid.SetRow(lblRemarkCount, 4);
            Grid.SetColumn(lblRemarkCount, 2);
            grid.Children.Add(lblRemarkCount);

            ImageButton imgbtnLikeIt = new ImageButton
            {
                Source = "heart_empty.png",
                Aspect = Aspect.AspectFill,
                Margin = new Thickness(0, 5, 0, 0),
                HeightRequest = 25,
                WidthRequest = 25,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetRow(imgbtnLikeIt, 4);
            Grid.SetColumn(imgbtnLikeIt, 3);
            // The empty and filled hearts share row 4, column 3. Only one should be visible at a
            // time, through the LikeItUnAlready and LikeItAlready bindings, and only the empty
            // heart has a click handler.
            imgbtnLikeIt.SetBinding(VisualElement.IsVisibleProperty, "LikeItUnAlready");
            imgbtnLikeIt.SetBinding(ImageButton.CommandParameterProperty, "MomentsID");
            imgbtnLikeIt.Clicked += imgbtnLikeIt_Clicked;
            grid.Children.Add(imgbtnLikeIt);

            ImageButton imgbtnLikeItAlready = new ImageButton
            {
                Source = "heart.png",
                Aspect = Aspect.AspectFill,
                Margin = new Thickness(0, 5, 0, 0),
                HeightRequest = 25,
                WidthRequest = 25,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetRow(imgbtnLikeItAlready, 4);
            Grid.SetColumn(imgbtnLikeItAlready, 3);
            imgbtnLikeItAlready.SetBinding(VisualElement.IsVisibleProperty, "LikeItAlready");
            // The filled heart has no Clicked handler, so tapping an already-liked post does
            // nothing.
            grid.Children.Add(imgbtnLikeItAlready);

            Label lblLikeItCount = new Label
            {
                Margin = new Thickness(0, 5, 0, 0),
                TextColor = Color.FromHex("#333333"),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                BackgroundColor = Color.Transparent
            };
            lblLikeItCount.SetBinding(Label.TextProperty, "LikeItCount");
            Grid.SetRow(lblLikeItCount, 4);
            Grid.SetColumn(lblLikeItCount, 4);
            grid.Children.Add(lblLikeItCount);

            Button btnRemark = new Button
            {
                IsVisible = true,
                Text = "···",
                Margin = new Thickness(0, 5, 0, 0),
                TextColor = Color.Black,
                BackgroundColor = Color.FromHex("#F3F3F3"),
                CornerRadius = 5,
                WidthRequest = 50,
                HeightRequest = 25,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0)
            };
            Grid.SetRow(btnRemark, 4);
            Grid.SetColumn(btnRemark, 5);
            Grid.SetColumnSpan(btnRemark, 1);
            btnRemark.SetBinding(Button.CommandParameterProperty, "MomentsID");
            btnRemark.Clicked += BtnRemark_Clicked;
            grid.Children.Add(btnRemark);

            // The controls' names in the cell (x:Name in a XAML template), in its own name scope as CreateMomentTemplate does.
            var scope = new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(grid, scope);
            foreach (var (strName, view) in new (string, View)[] { ("btnHead", btnHead), ("imgbtnRemark", imgbtnRemark), ("imgbtnLikeIt", imgbtnLikeIt), ("btnRemark", btnRemark) })
            {
                ((Xamarin.Forms.Internals.INameScope)scope).RegisterName(strName, view);
                view.StyleId = strName;
            }

            return new ViewCell { View = grid };
        }

#if OTHER_APP_VERSION // another version's feed and handlers (cloud API); FriendsCircle.xaml.cs, .DiscoveryFeedAndHandlers and .LikesAndPhotos have this app's

        /// <summary>
        /// Reloads the feed. With IsEnter false and a cached list already stored under
        /// "GetPublicFriendMomentsCommentDatas", the page shows that cached list and sends no
        /// request. Otherwise it posts to the server, and which API and uid it uses depends on
        /// IsEnter.
        /// </summary>
        public void refreshData(bool IsEnter)
        {
            myfclist.ItemsSource = null;
            App.Current.Properties["listCount"] = 0;
            // This call runs before the cache key is checked below, so whatever it stores under
            // that key is what the page shows. Moving it after the check would show the older
            // list.
            FriendCircleUtil.GetPublicFriendMomentsCommentDatas(0, "");

            if (App.Current.Properties.ContainsKey("GetPublicFriendMomentsCommentDatas") && !IsEnter)
            {
                // Setting ItemsSource to null first makes the ListView rebind even when the same
                // list instance is assigned again.
                myfclist.ItemsSource = null;
                // The `as` cast gives null if the stored value is not a List<FriendCircleModel>.
                // The null check below then treats that case as "no data".
                myfclist.ItemsSource = App.Current.Properties["GetPublicFriendMomentsCommentDatas"] as List<FriendCircleModel>;
                if (myfclist.ItemsSource == null)
                {
                    App.Current.Properties["listNumber"] = 0;
                    DependencyService.Get<IToast>().Show(App.Language.FriendsCircle_PostFriendMoments_NodataTip);
                    return;
                }
                myfclist.EndRefresh();
            }
            else
            {
                UserCleanUtil.RefreshWholeData();
                UserCleanUtil.SetMinutesStepCount();
                JObject json = new JObject(new JProperty("deviceUid", DependencyService.Get<IUserPropertyService>().GetUid()));

                string apiUri = "";
                // With IsEnter the request uses the device id and the circle-pets API. Without it,
                // the request uses the signed-in user id and the public moments API.
                if (IsEnter)
                {
                    // Indexing Properties throws KeyNotFoundException if the key was never set.
                    // That exception happens outside the try below, so it reaches the caller.
                    json.Add("uid", App.Current.Properties["USER_DEVICE_ID"].ToString());
                    apiUri = Code.ApiUrl.API_GetCirclePets;
                }
                else
                {
                    json.Add("uid", App.Current.Properties["USER_ID"].ToString());
                    apiUri = Code.ApiUrl.API_GetPublicFriendMomentsCommentDatas;
                }

                json.Add("strFlag", "");
                // index 0 with an empty strFlag always asks for the first page.
                json.Add("index", 0);
                json.Add("version", App.Version);

                try
                {
                    // Post returns null when the request throws. In that case result.Content
                    // throws here and the catch shows the generic error toast; the list keeps
                    // whatever was set before, which is null at this point.
                    using HttpResponseMessage result = Post(json, apiUri);
                    string s = result.Content.ReadAsStringAsync().Result;
                    JObject o = JObject.Parse(s);

                    if (result.IsSuccessStatusCode)
                    {
                        // Err "0" is the only value treated as success. Any other value shows the
                        // generic error toast.
                        if (o["Err"].ToString() != "0")
                        {
                            DependencyService.Get<IToast>().Show(App.Language.ErrorTip);
                            return;
                        }
                        else
                        {
                            APINewResult<FriendApiMomentsResultModel<FriendCircleModel>> jm = Newtonsoft.Json.JsonConvert.DeserializeObject<APINewResult<FriendApiMomentsResultModel<FriendCircleModel>>>(s);
                            myfclist.ItemsSource = null;
                            // An empty result gets a fresh empty list instead of null, so the
                            // ListView shows no rows. The cache is not overwritten in this branch,
                            // so an earlier non-empty list stays stored.
                            if (jm.Data.Moments.Count <= 0)
                            {
                                myfclist.ItemsSource = new List<object>();
                                return;
                            }
                            // Stores the result under the same key that the non-IsEnter path and
                            // the comment and like handlers read back.
                            App.Current.Properties["GetPublicFriendMomentsCommentDatas"] = jm.Data.Moments;
                            myfclist.ItemsSource = jm.Data.Moments;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IToast>().Show(App.Language.ErrorTip);
                }
            }

        }

        #region "云服务相关方法"

        /// <summary>
        /// 连接server
        /// </summary>
        /// <returns></returns>
        public HttpResponseMessage Post(JObject json, string apiUrl)
        {
            // Blocks the calling thread on .Result until the response arrives. Every failure, of
            // any type, becomes a null return, so callers cannot tell a network error from any
            // other exception.
            try
            {
                // 创建url请求
                using HttpClient client = new HttpClient();


                string url = apiUrl;

                //创建HttpContent
                HttpContent httpcontent = new StringContent(json.ToString());

                HttpResponseMessage response = client.PostAsync(url, httpcontent).Result;

                return response;
            }
            catch (System.Net.WebException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Asks for comment text and posts it as a top-level comment on the moment whose id is in
        /// CommandParameter. The null check below covers a cancelled prompt.
        /// </summary>
        private async void BtnRemark_Clicked(object sender, EventArgs e)
        {
            string strMomentsID = ((Button)sender).CommandParameter as string;
            string s_content = App.Current.Resources["FriendsCircle_RemarkTip"].ToString();

            await DependencyService.Get<PopInfoService>().ShowInputBoxAsync(App.Current.Resources["ConfrimTitleTip"].ToString(), s_content, App.Current.Resources["AlertsOkTitleTip"].ToString(), App.Current.Resources["AlertsCancelTitleTip"].ToString(), async (v) =>
            {
                //询问ShowInputBox
                if (v != null)
                {
                    string v1 = v.ToString();
                    string str_text = v1.ToString();

                    // Empty text shows a tip and sends nothing. Text of only spaces still has
                    // nonzero length and is posted.
                    if (str_text.Length == 0)
                    {
                        DependencyService.Get<IToast>().Show(App.Current.Resources["FriendsCircle_PostFriendMommetsComment_nullTip"].ToString());
                        return;
                    }

                    CommentModel c_model = new CommentModel();
                    c_model.deviceUid = DependencyService.Get<IUserPropertyService>().GetUid();
                    c_model.uid = App.Current.Properties["USER_ID"].ToString();
                    c_model.nickname = App.Current.Properties["USER_NICK_NAME"].ToString();
                    c_model.commentUid = App.Current.Properties["USER_ID"].ToString();
                    c_model.commentName = App.Current.Properties["USER_NICK_NAME"].ToString();
                    // isToName "0" with an empty toUid and toName marks a comment on the post
                    // itself, not a reply to a person. The commenter fields repeat the current
                    // user.
                    c_model.isToName = "0";
                    c_model.toUid = "";
                    c_model.toName = "";
                    c_model.momentsID = strMomentsID;
                    c_model.momentsText = str_text;
                    c_model.pidMd5 = Headers.RenraTorMD5;
                    c_model.version = App.Version;

                    DependencyService.Get<IToast>().Show(App.Current.Resources["FriendsCircle_PostFriendMommetsComment_postingTip"].ToString());

                    string apiUri = Code.ApiUrl.API_PostFriendMommetsComment;
                    string jsonstr = JsonConvert.SerializeObject(c_model);

                    try
                    {
                        using HttpResponseMessage result = Post(JObject.Parse(jsonstr.ToString()), apiUri);
                        string s = result.Content.ReadAsStringAsync().Result;
                        JObject o = JObject.Parse(s);

                        if (result.IsSuccessStatusCode)
                        {
                            if (o["Err"].ToString() != "0")
                            {
                                DependencyService.Get<IToast>().Show(App.Current.Resources["ErrorTip"].ToString());
                                return;
                            }
                            else
                            {
                                DependencyService.Get<IToast>().Show(App.Current.Resources["AlertsPostSuccTitleTip"].ToString());

                                // After a successful post the list is rebuilt from the shared
                                // cache key, so the new comment count appears only once that cache
                                // holds the new data.
                                FriendCircleUtil.GetPublicFriendMomentsCommentDatas(0, "");

                                //刷新数据
                                if (App.Current.Properties.ContainsKey("GetPublicFriendMomentsCommentDatas"))
                                {

                                    myfclist.ItemsSource = null;
                                    myfclist.ItemsSource = App.Current.Properties["GetPublicFriendMomentsCommentDatas"] as List<FriendCircleModel>;

                                    myfclist.EndRefresh();
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        DependencyService.Get<IToast>().Show(App.Current.Resources["ErrorTip"].ToString());
                    }

                }

            });

        }

        /// <summary>
        /// Opens a profile for the tapped avatar. The poster's own id goes to PetProfileSet, and
        /// any other id goes to PetProfileSetCircleEntered.
        /// </summary>
        private async void Button_Clicked(object sender, EventArgs e)
        {
            string str_uid = ((Button)sender).CommandParameter.ToString();
            // An empty UserID means there is no poster to open, so nothing happens.
            if (str_uid == string.Empty)
            {
                return;
            }

            string str_owner = App.Current.Properties["USER_ID"].ToString();

            if (str_uid == str_owner)
            {
                UserProfile profile = new UserProfile();

                // The next page is given its profile through App.Current.Properties["model33"], so
                // this must be set before PushAsync.
                App.Current.Properties["model33"] = profile;

                await Navigation.PushAsync(new Bindings.PetProfileSet());
            }
            else
            {
                WebProfile profile = new WebProfile(str_uid);

                App.Current.Properties["model33"] = profile;

                await Navigation.PushAsync(new Bindings.PetProfileSetCircleEntered());
            }
        }

        /// <summary>
        /// Does the same as BtnRemark_Clicked, for the comment icon instead of the "···" button.
        /// </summary>
        private async void ImgbtnRemark_Clicked(object sender, EventArgs e)
        {
            string strMomentsID = ((ImageButton)sender).CommandParameter as string;
            string s_content = App.Current.Resources["FriendsCircle_RemarkTip"].ToString();
            await DependencyService.Get<PopInfoService>().ShowInputBoxAsync(App.Current.Resources["ConfrimTitleTip"].ToString(), s_content, App.Current.Resources["AlertsOkTitleTip"].ToString(), App.Current.Resources["AlertsCancelTitleTip"].ToString(), async (v) =>
            {
                //询问ShowInputBox
                if (v != null)
                {
                    string v1 = v.ToString();
                    string str_text = v1.ToString();

                    if (str_text.Length == 0)
                    {
                        DependencyService.Get<IToast>().Show(App.Current.Resources["FriendsCircle_PostFriendMommetsComment_nullTip"].ToString());
                        return;
                    }

                    CommentModel c_model = new CommentModel();
                    c_model.deviceUid = DependencyService.Get<IUserPropertyService>().GetUid();
                    c_model.uid = App.Current.Properties["USER_ID"].ToString();
                    c_model.nickname = App.Current.Properties["USER_NICK_NAME"].ToString();
                    c_model.commentUid = App.Current.Properties["USER_ID"].ToString();
                    c_model.commentName = App.Current.Properties["USER_NICK_NAME"].ToString();
                    c_model.isToName = "0";
                    c_model.toUid = "";
                    c_model.toName = "";
                    c_model.momentsID = strMomentsID;
                    c_model.momentsText = str_text;
                    c_model.pidMd5 = Headers.RenraTorMD5;
                    c_model.version = App.Version;

                    DependencyService.Get<IToast>().Show(App.Current.Resources["FriendsCircle_PostFriendMommetsComment_postingTip"].ToString());

                    string apiUri = Code.ApiUrl.API_PostFriendMommetsComment;
                    string jsonstr = JsonConvert.SerializeObject(c_model);


                    try
                    {
                        using HttpResponseMessage result = Post(JObject.Parse(jsonstr.ToString()), apiUri);
                        string s = result.Content.ReadAsStringAsync().Result;
                        JObject o = JObject.Parse(s);

                        if (result.IsSuccessStatusCode)
                        {
                            if (o["Err"].ToString() != "0")
                            {
                                DependencyService.Get<IToast>().Show(App.Current.Resources["ErrorTip"].ToString());
                                return;
                            }
                            else
                            {
                                DependencyService.Get<IToast>().Show(App.Current.Resources["AlertsPostSuccTitleTip"].ToString());

                                FriendCircleUtil.GetPublicFriendMomentsCommentDatas(0, "");

                                //刷新数据
                                if (App.Current.Properties.ContainsKey("GetPublicFriendMomentsCommentDatas"))
                                {
                                    myfclist.ItemsSource = null;
                                    myfclist.ItemsSource = App.Current.Properties["GetPublicFriendMomentsCommentDatas"] as List<FriendCircleModel>;

                                    myfclist.EndRefresh();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DependencyService.Get<IToast>().Show(App.Current.Resources["ErrorTip"].ToString());
                    }
                }

            });

        }

        /// <summary>
        /// Sends a like for the moment in CommandParameter and reloads the list from the shared
        /// cache. This handler blocks the UI thread during the request because it does not await.
        /// </summary>
        private void imgbtnLikeIt_Clicked(object sender, EventArgs e)
        {
            string strMomentsID = ((ImageButton)sender).CommandParameter as string;

            JObject json = new JObject(new JProperty("deviceUid", DependencyService.Get<IUserPropertyService>().GetUid()),
                    new JProperty("uid", App.Current.Properties["USER_ID"].ToString()),
                    new JProperty("strFlag", ""),
                    new JProperty("momentsID", strMomentsID),
                    new JProperty("pidMd5", Headers.RenraTorMD5),
                     new JProperty("version", App.Version));

            string apiUri = Code.ApiUrl.API_PostLikeItPublicFriendMomentsComment;
            // Serializing the JObject and parsing it again yields an equivalent JObject, so the
            // request body is the same as the json built above.
            string jsonstr = JsonConvert.SerializeObject(json);


            try
            {
                using HttpResponseMessage result = Post(JObject.Parse(jsonstr.ToString()), apiUri);
                string s = result.Content.ReadAsStringAsync().Result;
                JObject o = JObject.Parse(s);

                if (result.IsSuccessStatusCode)
                {
                    if (o["Err"].ToString() != "0")
                    {
                        DependencyService.Get<IToast>().Show(App.Current.Resources["ErrorTip"].ToString());
                        return;
                    }
                    else
                    {
                        // Refreshes from the same cache key as refreshData, so the heart switch
                        // from LikeItUnAlready to LikeItAlready shows only after that data
                        // changes.
                        FriendCircleUtil.GetPublicFriendMomentsCommentDatas(0, "");

                        //刷新数据
                        if (App.Current.Properties.ContainsKey("GetPublicFriendMomentsCommentDatas"))
                        {
                            myfclist.ItemsSource = null;
                            myfclist.ItemsSource = App.Current.Properties["GetPublicFriendMomentsCommentDatas"] as List<FriendCircleModel>;

                            myfclist.EndRefresh();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                DependencyService.Get<IToast>().Show(App.Current.Resources["ErrorTip"].ToString());
            }

        }
#endif
    }
}
