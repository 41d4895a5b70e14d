using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Controls;

namespace Launcher.App.ViewModels;

/// <summary>One cape of the profile: its name, whether it is shown, and the front of its texture.</summary>
public sealed partial class CapeItemViewModel : ObservableObject
{
    public CapeItemViewModel(string capeId, string name, bool isActive, IAsyncRelayCommand<CapeItemViewModel?> equip)
    {
        CapeId = capeId;
        Name = name;
        IsActive = isActive;
        EquipCommand = equip;
    }

    public string CapeId { get; }

    public string Name { get; }

    public bool IsActive { get; }

    public IAsyncRelayCommand<CapeItemViewModel?> EquipCommand { get; }

    [ObservableProperty]
    private BitmapSource? _image;

    /// <summary>The cape's front is the 10x16 area at (1, 1) of its 64x32 texture.</summary>
    public async Task LoadImageAsync(string? url)
    {
        var texture = await SkinAvatar.LoadCapeTextureAsync(url);
        if (texture is { PixelWidth: >= 11, PixelHeight: >= 17 })
        {
            var front = new CroppedBitmap(texture, new Int32Rect(1, 1, 10, 16));
            front.Freeze();
            texture = front;
        }

        Image = texture;
    }
}
