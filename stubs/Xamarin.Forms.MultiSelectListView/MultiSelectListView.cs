// Stand-in for Xamarin.Forms.MultiSelectListView (a ListView whose rows can be ticked). The items are wrapped
// in SelectableItem (Data + IsSelected); with MultiSelect.Enable on, tapping a row toggles its IsSelected;
// SelectableCell shows DataView (bound to the item's Data) and CheckView while the row is ticked.
using System.Collections.ObjectModel;
using System.ComponentModel;
using Xamarin.Forms;

namespace Xamarin.Forms.MultiSelectListView
{
    public class SelectableItem : INotifyPropertyChanged
    {
        bool isSelected;

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value) return;
                isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SelectableItem<T> : SelectableItem
    {
        public SelectableItem(T data) => Data = data;

        public T Data { get; }
    }

    public class MultiSelectObservableCollection<T> : ObservableCollection<SelectableItem<T>>
    {
        public void Add(T data) => Add(new SelectableItem<T>(data));
    }

    public static class MultiSelect
    {
        public static readonly BindableProperty EnableProperty =
            BindableProperty.CreateAttached("Enable", typeof(bool), typeof(MultiSelect), false, propertyChanged: OnEnableChanged);

        public static bool GetEnable(BindableObject view) => (bool)view.GetValue(EnableProperty);
        public static void SetEnable(BindableObject view, bool value) => view.SetValue(EnableProperty, value);

        static void OnEnableChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is ListView listView)) return;
            listView.ItemTapped -= OnItemTapped;
            if ((bool)newValue)
                listView.ItemTapped += OnItemTapped;
        }

        static void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is SelectableItem item)
                item.IsSelected = !item.IsSelected;
        }
    }

    public class SelectableCell : ViewCell
    {
        public static readonly BindableProperty CheckViewProperty =
            BindableProperty.Create(nameof(CheckView), typeof(View), typeof(SelectableCell), null,
                propertyChanged: (b, o, n) => ((SelectableCell)b).Place((View)o, (View)n, 1));

        public static readonly BindableProperty DataViewProperty =
            BindableProperty.Create(nameof(DataView), typeof(View), typeof(SelectableCell), null,
                propertyChanged: (b, o, n) => ((SelectableCell)b).Place((View)o, (View)n, 0));

        readonly Grid layout = new Grid { ColumnSpacing = 0 };

        public SelectableCell()
        {
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            View = layout;
        }

        /// <summary>The tick, shown while the row's item is selected.</summary>
        public View CheckView
        {
            get => (View)GetValue(CheckViewProperty);
            set => SetValue(CheckViewProperty, value);
        }

        /// <summary>The row's content; its bindings see the item's Data.</summary>
        public View DataView
        {
            get => (View)GetValue(DataViewProperty);
            set => SetValue(DataViewProperty, value);
        }

        void Place(View oldView, View newView, int column)
        {
            if (oldView != null) layout.Children.Remove(oldView);
            if (newView == null) return;
            if (column == 1)
                newView.SetBinding(VisualElement.IsVisibleProperty, nameof(SelectableItem.IsSelected));
            else
                newView.SetBinding(BindableObject.BindingContextProperty, "Data");
            Grid.SetColumn(newView, column);
            layout.Children.Add(newView);
        }
    }
}
