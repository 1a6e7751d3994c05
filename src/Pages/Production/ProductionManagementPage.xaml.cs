/*
 * Shows one production stage and opens its transaction sheet as a popup. The page builds its own
 * view model from the stage values it is given, then reacts to the view model's show and close
 * events by creating and closing the sheet.
 */
using CommunityToolkit.Maui.Views;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.ViewModels;

namespace VELVELIA.Mobile.Pages.Production;

public partial class ProductionManagementPage : ContentPage
{
    private readonly ProductionManagementViewModel _viewModel;
    /// <summary>
    /// Holds the sheet currently shown; a new show replaces it, so a close acts on the latest one.
    /// </summary>
    private ProductionTransactionBottomSheet? _bottomSheet;

    public ProductionManagementPage(
        LocalDbContext db,
        AuthService authService,
        PushSyncService pushSyncService,
        int stageOrder,
        int stageId,
        string title,
        string imageFile)
    {
        InitializeComponent();
        _viewModel = new ProductionManagementViewModel(db, authService, pushSyncService, stageId, stageOrder, title, imageFile);
        _viewModel.RequestShowBottomSheet += OnRequestShowBottomSheet;
        _viewModel.RequestCloseBottomSheet += OnRequestCloseBottomSheet;
        BindingContext = _viewModel;
    }

    private async void OnRequestShowBottomSheet(object? sender, EventArgs e)
    {
        // The sheet binds to this page's view model, so its Save and Cancel act on the same state.
        _bottomSheet = new ProductionTransactionBottomSheet(_viewModel);
        await this.ShowPopupAsync(_bottomSheet);
    }

    private async void OnRequestCloseBottomSheet(object? sender, EventArgs e)
    {
        // Clearing the field before awaiting means a second close request finds nothing and does
        // nothing.
        var sheet = _bottomSheet;
        _bottomSheet = null;
        if (sheet != null)
            await sheet.CloseAsync();
    }
}
