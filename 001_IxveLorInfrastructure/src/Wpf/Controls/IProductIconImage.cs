using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>Загружаемая иконка продукта: изображение и события окончания загрузки.</summary>
public interface IProductIconImage
{
    ImageSource? Source { get; }

    bool IsDownloading { get; }

    event EventHandler DownloadCompleted;

    event EventHandler DownloadFailed;

    event EventHandler DecodeFailed;
}
