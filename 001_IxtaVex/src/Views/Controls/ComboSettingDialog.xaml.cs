using System.Windows.Controls;

using Wpf.Ui.Controls;

using IxtaVex.ViewModels.Pages;

namespace IxtaVex.Views.Controls
{
    /// <summary>
    /// Lets the user tick the channels (ChNames) drawn together in one chart. What is ticked when
    /// the primary button closes it is in the view model's ComboItemNames.
    /// </summary>
    public partial class ComboSettingDialog : ContentDialog
    {
        public ChartViewModel ViewModel
        {
            get;
        }

        public ComboSettingDialog(ContentPresenter? contentPresenter, ChartViewModel viewModel) : base(contentPresenter)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

            // The current setting starts ticked, so it can be changed again.
            ChList.ItemsSource = viewModel.ChNames;
            foreach (var name in (viewModel.ComboItemNames ?? new List<string>()).Where(ChList.Items.Contains))
            {
                ChList.SelectedItems.Add(name);
            }
        }

        protected override void OnButtonClick(ContentDialogButton button)
        {
            if (button == ContentDialogButton.Primary)
            {
                ViewModel.ComboItemNames = ChList.SelectedItems.Cast<string>().ToList();
            }

            base.OnButtonClick(button);
        }
    }
}
