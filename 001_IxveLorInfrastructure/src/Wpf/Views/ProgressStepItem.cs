using System.ComponentModel;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>Состояние шага в списке шагов окна прогресса.</summary>
public enum ProgressStepStatus
{
    Pending,
    InProgress,
    Completed,
    Failed
}

/// <summary>Этап самообновления программы, который показывает окно прогресса обновления.</summary>
public enum UpdateStage
{
    Downloading,
    VerifyingIntegrity,
    VerifyingSignature,
    Launching
}

/// <summary>Шаг окна прогресса: текст и состояние; смена оповещает привязки.</summary>
public sealed class ProgressStepItem : INotifyPropertyChanged
{
    private string _text = string.Empty;
    private ProgressStepStatus _status;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
    }

    public ProgressStepStatus Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }
}
