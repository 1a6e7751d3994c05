/*
 * View model for taking a photo with the device camera, tagging it with a category, date and
 * remarks, and uploading it through PhotoService. Categories are requested once from the
 * constructor. TakePhotoAsync shows a preview and keeps an open read stream of the capture.
 * UploadPhotoAsync rewinds and sends that stream, and on success resets the form and disposes the
 * stream. Whether the upload command can run is re-checked when the category or photo flag changes
 * and after each upload attempt.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.ViewModels.Profile;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace VELVELIA.Mobile.ViewModels;

public partial class PhotographViewModel : BaseProfileViewModel
{
    private readonly PhotoService _photoService;

    [ObservableProperty]
    private ObservableCollection<PhotographCategoryItem> categories = new();

    [ObservableProperty]
    private PhotographCategoryItem? selectedCategory;

    [ObservableProperty]
    private DateTime takenDate = DateTime.Today;

    [ObservableProperty]
    private string remarks = string.Empty;

    [ObservableProperty]
    private ImageSource? capturedImageSource;

    [ObservableProperty]
    private bool hasPhoto;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isSuccess;

    private byte[]? _compressedPhotoBytes;
    /// <summary>
    /// Owned by this view model: a new capture disposes the previous stream, and only a successful
    /// upload disposes and clears it, so a failed upload keeps it for a retry.
    /// </summary>
    private Stream? _pendingStream;

    public PhotographViewModel(PhotoService photoService)
    {
        _photoService = photoService;
        LoadCategoriesAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            IsBusy = true;
            var raw = await _photoService.GetCategoriesAsync();
            // Replaces the whole collection in one assignment, so bindings see a single property
            // change rather than one per item.
            Categories = new ObservableCollection<PhotographCategoryItem>(raw);
        }
        catch
        {
            StatusMessage = "Failed to load categories.";
            IsSuccess = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TakePhotoAsync()
    {
        if (!MediaPicker.Default.IsCaptureSupported)
        {
            StatusMessage = "Camera not supported on this device.";
            IsSuccess = false;
            return;
        }

        try
        {
            var photo = await MediaPicker.Default
                .CapturePhotoAsync();

            if (photo is null)
                return;

            // Show preview immediately
            CapturedImageSource = ImageSource.FromFile(photo.FullPath);

            // Keep stream open — we pass it directly to upload
            _pendingStream?.Dispose();
            _pendingStream = await photo.OpenReadAsync();
            HasPhoto = true;
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Camera error: {ex.Message}";
            IsSuccess = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUpload))]
    private async Task UploadPhotoAsync()
    {
        // Returns silently without a stream or category; CanUpload normally keeps the command
        // disabled in these cases.
        if (_pendingStream is null || SelectedCategory is null)
            return;

        try
        {
            IsBusy = true;
            StatusMessage = "Compressing and uploading…";

            // Rewinds so a retry after a failed attempt sends the image from its first byte.
            _pendingStream.Position = 0;

            // Blank or whitespace-only remarks are sent as null, and DateOnly drops the time of
            // day from TakenDate.
            var result = await _photoService.UploadPhotoAsync(
                _pendingStream,
                SelectedCategory.Id,
                string.IsNullOrWhiteSpace(Remarks) ? null : Remarks,
                DateOnly.FromDateTime(TakenDate));

            // A null result counts as a failure; the stream and form stay as they are so the user
            // can retry.
            if (result is null)
            {
                StatusMessage = "Upload failed. Please try again.";
                IsSuccess = false;
                return;
            }

            StatusMessage = $"Uploaded successfully ({result.FileSizeKb} KB).";
            IsSuccess = true;

            // Reset form
            CapturedImageSource = null;
            HasPhoto = false;
            Remarks = string.Empty;
            TakenDate = DateTime.Today;
            SelectedCategory = null;
            _pendingStream.Dispose();
            _pendingStream = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Upload error: {ex.Message}";
            IsSuccess = false;
        }
        finally
        {
            IsBusy = false;
            // CanUpload also depends on IsBusy, which no change hook here covers, so the command
            // state is refreshed explicitly once busy is cleared.
            UploadPhotoCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Enables upload only with a captured photo, a chosen category and no operation in progress.
    /// </summary>
    private bool CanUpload() => HasPhoto && SelectedCategory is not null && !IsBusy;

    partial void OnSelectedCategoryChanged(PhotographCategoryItem? value) =>
        UploadPhotoCommand.NotifyCanExecuteChanged();

    partial void OnHasPhotoChanged(bool value) =>
        UploadPhotoCommand.NotifyCanExecuteChanged();
}
