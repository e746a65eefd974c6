namespace LordeRen;

/// <summary>
/// Written by the loading steps and read by the drawing loop on another thread. Every change of
/// the message or the bars gets a new StateUpdateID, which is how the loop knows to redraw.
/// </summary>
public sealed class LoadingScreenStatus
{
    private readonly object _state_lock = new();
    private string _message = string.Empty;
    private (byte OuterProgress, byte InnerProgress) _percentage = (0, 0);
    private Guid _state_update_id = Guid.NewGuid();

    public string Message
    {
        get
        {
            lock (_state_lock)
            {
                return _message;
            }
        }
        set
        {
            lock (_state_lock)
            {
                _message = value;
                _state_update_id = Guid.NewGuid();
            }
        }
    }

    /// <summary>
    /// Windows shows the outer bar and every other platform the inner one.
    /// </summary>
    public (byte OuterProgress, byte InnerProgress) Percentage
    {
        get
        {
            lock (_state_lock)
            {
                return _percentage;
            }
        }
        set
        {
            lock (_state_lock)
            {
                _percentage = value;
                _state_update_id = Guid.NewGuid();
            }
        }
    }

    /// <summary>
    /// The step printed as "[n/4]" in LEGACY style; the first step is 1.
    /// </summary>
    public int LegacyStage { get; set; } = 1;

    public Guid StateUpdateID
    {
        get
        {
            lock (_state_lock)
            {
                return _state_update_id;
            }
        }
    }
}
