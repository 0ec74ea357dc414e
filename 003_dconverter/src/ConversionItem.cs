/*
 * Holds one file's conversion record: fixed source and target paths, plus a failure flag, error
 * text and per-file progress that raise change notifications when set so bound views refresh.
 */
namespace d_converter;
using CommunityToolkit.Mvvm.ComponentModel;

public class ConversionItem : ObservableObject
{
    public string SourceFile { get; set; }
    public string TargetFile { get; set; }
    private bool _convertFailed;
    public bool ConvertFailed
    {
        get => _convertFailed; set
        {
            _convertFailed = value;
            OnPropertyChanged(nameof(ConvertFailed));
        }
    }
    private string _errorMessage;
    public string ErrorMessage
    {
        get => _errorMessage; set
        {
            _errorMessage = value;
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }
    /// <summary>
    /// Null marks a row with no progress reported yet, and ReSetList in the view model sets it back
    /// to null.
    /// </summary>
    private int? _progress;
    public int? Progress
    {
        get => _progress; set
        {
            _progress = value;
            OnPropertyChanged(nameof(Progress));
        }
    }
}
