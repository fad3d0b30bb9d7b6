/*
 * Keeps the window's displayed text, flags, progress value and cancel command in private fields
 * behind properties. Every setter goes through one generic helper that stores the value and then
 * raises PropertyChanged named after that property. No call order is needed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace RalsaVex.Bootstrapper;

/// <summary>
/// State of the status window. App's update flow sets these properties as it goes, and every
/// setter raises PropertyChanged so the bound UpdateWindow follows it.
/// </summary>
public sealed class UpdateViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Text fields start empty rather than null, so bound text shows blank until the first
    /// assignment.
    /// </summary>
    private string _statusText = "";
    private string _percentText = "";
    private string _speedText = "";
    private string _sizeText = "";
    private string _etaText = "";
    private bool _isIndeterminate;
    private bool _isPercentVisible;
    private bool _isCancelVisible;
    private double _progressPercent;
    private ICommand? _cancelCommand;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public string PercentText { get => _percentText; set => Set(ref _percentText, value); }
    public string SpeedText { get => _speedText; set => Set(ref _speedText, value); }
    public string SizeText { get => _sizeText; set => Set(ref _sizeText, value); }
    public string EtaText { get => _etaText; set => Set(ref _etaText, value); }
    public bool IsIndeterminate { get => _isIndeterminate; set => Set(ref _isIndeterminate, value); }
    public bool IsPercentVisible { get => _isPercentVisible; set => Set(ref _isPercentVisible, value); }
    public bool IsCancelVisible { get => _isCancelVisible; set => Set(ref _isCancelVisible, value); }
    public double ProgressPercent { get => _progressPercent; set => Set(ref _progressPercent, value); }
    public ICommand? CancelCommand { get => _cancelCommand; set => Set(ref _cancelCommand, value); }

    /// <summary>
    /// Stores and notifies on each assignment, even an unchanged value; CallerMemberName fills name
    /// from the calling property, so setting SpeedText raises "SpeedText".
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
