using CommunityToolkit.Mvvm.ComponentModel;

using Wpf.Ui.Controls;

namespace IxtaVex.ViewModels.Pages;

public partial class DeviceViewModel : ObservableObject, INavigationAware
{
    public void OnNavigatedTo()
    {
    }

    public void OnNavigatedFrom()
    {
    }
}
