/*
 * Holds the bindable state of one support attachment row: file details, upload progress, preview
 * loading, error flags and which actions are offered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

/// <summary>
/// Stores UI state for one support attachment.
/// </summary>
public sealed partial class SupportAttachmentItem : ObservableObject
{
    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _extension = string.Empty;

    [ObservableProperty]
    private string _sizeText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// Changing the preview path also raises a change notice for HasPreviewImage, which is derived
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreviewImage))]
    private string _previewImagePath = string.Empty;

    [ObservableProperty]
    private string _previewLoadText = string.Empty;

    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isUploading;

    [ObservableProperty]
    private bool _isPreviewLoading;

    [ObservableProperty]
    private bool _isError;

    [ObservableProperty]
    private bool _canRemove;

    /// <summary>
    /// Viewing is offered by default, while removal stays off until it is set.
    /// </summary>
    [ObservableProperty]
    private bool _canView = true;

    /// <summary>
    /// A plain property, so assigning it raises no change notice.
    /// </summary>
    public SupportAttachmentFileDto? UploadedFile { get; set; }

    public bool HasPreviewImage => !string.IsNullOrWhiteSpace(PreviewImagePath);
}
