/*
 * Polls the Windows user-notification listener for toast notifications, turns each new one into an
 * IslandNotification, and keeps them in a dictionary keyed by the Windows notification id.
 * InitializeAsync must run first. It gets the listener, asks for access if Windows has not decided
 * yet, and starts a background-priority timer that calls PollAsync every 1.5 seconds. Each poll
 * compares the toasts now present against the dictionary, raising Removed for ones that have gone
 * and Arrived for new, recent ones. The first pass only records a baseline. Dismiss removes a
 * toast from Windows and from the dictionary directly, while Stop, Start and Dispose only control
 * the timer.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace WindowsNotch.Services;

/// <summary>
/// Watches Action Center toasts and reposts them on the island. Reading another app's notifications is
/// what the <c>userNotificationListener</c> capability grants — a one-time Windows consent prompt. The poll
/// reads the toasts that are currently present, so dismissing one clears it.
/// </summary>
public sealed class NotificationService : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Only toasts that converted successfully are stored here, so a toast with no text is tried
    /// again on every poll.
    /// </summary>
    private readonly Dictionary<uint, IslandNotification> _known = new();
    private UserNotificationListener? _listener;
    /// <summary>
    /// Stays false until a poll completes without throwing; until then, removals and arrivals are
    /// recorded without raising events.
    /// </summary>
    private bool _primed;
    /// <summary>
    /// Prevents overlapping polls, since the timer can tick again while an await inside PollAsync
    /// is still pending.
    /// </summary>
    private bool _busy;
    private bool _initialized;

    public bool IsAvailable { get; private set; }
    public string Status { get; private set; } = "Connecting to Windows notifications…";

    public event EventHandler<IslandNotification>? Arrived;
    public event EventHandler<uint>? Removed;
    public event EventHandler? StatusChanged;

    public NotificationService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _poll = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1.5),
        };
        _poll.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>The notifications currently known, newest first.</summary>
    public IEnumerable<IslandNotification> Existing =>
        _known.Values.OrderByDescending(n => n.Time);

    /// <summary>Asks for access once. If Windows says no, that is final.</summary>
    public async Task InitializeAsync()
    {
        // Set before the first await, so a second call made while the access prompt is open also
        // returns early.
        if (_initialized)
        {
            return;
        }
        _initialized = true;

        try
        {
            _listener = UserNotificationListener.Current;
            var status = _listener.GetAccessStatus();
            // Only an undecided status shows the consent prompt; a denied status is left as it is.
            if (status == UserNotificationListenerAccessStatus.Unspecified)
            {
                status = await _listener.RequestAccessAsync();
            }

            IsAvailable = status == UserNotificationListenerAccessStatus.Allowed;
            Status = IsAvailable
                ? string.Empty
                : "Notification access is off. Allow it in Settings › Privacy › Notifications.";
            StatusChanged?.Invoke(this, EventArgs.Empty);

            if (IsAvailable)
            {
                // Runs the baseline poll right away instead of waiting for the first timer tick.
                await PollAsync();
                _poll.Start();
            }
        }
        catch (Exception)
        {
            // Because _initialized is already true, a failure here leaves the service unavailable
            // for good, and Start will not retry.
            IsAvailable = false;
            Status = "Windows notifications aren't available on this PC.";
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Stop() => _poll.Stop();

    public void Start()
    {
        if (!_initialized)
        {
            _ = InitializeAsync();
        }
        else if (IsAvailable)
        {
            _poll.Start();
        }
    }

    private async Task PollAsync()
    {
        if (_busy || _listener is null)
        {
            return;
        }
        _busy = true;
        try
        {
            var visible = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
            // Holds the ids of every toast present on this pass, used below to find known entries
            // that have disappeared.
            var ids = new HashSet<uint>();

            var fresh = new List<IslandNotification>();
            foreach (var n in visible)
            {
                ids.Add(n.Id);
                if (_known.ContainsKey(n.Id))
                {
                    continue;
                }

                var converted = await ConvertAsync(n);
                if (converted is not null)
                {
                    _known[n.Id] = converted;
                    fresh.Add(converted);
                }
            }

            // Anything that has left the screen has been dismissed (in the toast or in Action Center) —
            // mirror that so the island doesn't keep a notification the user already cleared.
            foreach (var id in _known.Keys.Where(id => !ids.Contains(id)).ToList())
            {
                // Keys were copied with ToList above, because removing from a Dictionary while
                // enumerating its keys throws.
                _known.Remove(id);
                if (_primed)
                {
                    Removed?.Invoke(this, id);
                }
            }

            // The first pass is the baseline, not a burst of new ones.
            if (_primed)
            {
                // Oldest first, so listeners receive arrivals in creation order.
                foreach (var n in fresh.OrderBy(f => f.Time))
                {
                    // Never replay a notification that is already old.
                    if (DateTimeOffset.Now - n.Time < TimeSpan.FromMinutes(2))
                    {
                        // For example, a toast created 90 seconds ago raises Arrived, while one
                        // created three minutes ago is stored silently and never announced.
                        Arrived?.Invoke(this, n);
                    }
                }
            }
            // Set even when the first pass found nothing, so the next poll announces whatever
            // appears.
            _primed = true;
        }
        catch (Exception)
        {
            // A misbehaving poll shouldn't take the app down; we'll try again on the next tick.
        }
        finally
        {
            // Cleared in finally so that one exception cannot block all future polls.
            _busy = false;
        }
    }

    public void Dismiss(uint id)
    {
        try
        {
            _listener?.RemoveNotification(id);
        }
        catch (Exception)
        {
        }
        // Removed fires only if the id was known, so dismissing an unknown id is silent. A failure
        // to remove the toast from Windows still drops the local entry.
        if (_known.Remove(id))
        {
            Removed?.Invoke(this, id);
        }
    }

    private static async Task<IslandNotification?> ConvertAsync(UserNotification n)
    {
        try
        {
            // Only the ToastGeneric binding is read; a toast with no non-blank text there becomes
            // null and is never shown.
            var binding = n.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
            var texts = binding?.GetTextElements()
                .Select(t => t.Text?.Trim())
                .Where(t => !string.IsNullOrEmpty(t))
                .Cast<string>()
                .ToList() ?? new List<string>();
            if (texts.Count == 0)
            {
                return null;
            }

            var source = n.AppInfo?.DisplayInfo?.DisplayName ?? string.Empty;
            var appId = n.AppInfo?.AppUserModelId;
            ImageSource? icon = null;
            try
            {
                // A logo failure is swallowed so the notification still appears, falling back to
                // AppIcons.ForAppId.
                var reference = n.AppInfo?.DisplayInfo?.GetLogo(new Windows.Foundation.Size(64, 64));
                if (reference is not null)
                {
                    icon = await LoadImageAsync(reference);
                }
            }
            catch
            {
            }

            return new IslandNotification(
                n.Id,
                string.IsNullOrWhiteSpace(source) ? "Notification" : source,
                texts[0],
                string.Join(Environment.NewLine, texts.Skip(1)),
                n.CreationTime,
                icon ?? AppIcons.ForAppId(appId),
                appId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<ImageSource?> LoadImageAsync(Windows.Storage.Streams.IRandomAccessStreamReference reference)
    {
        using var stream = await reference.OpenReadAsync();
        using var managed = stream.AsStreamForRead();
        // Copying into a MemoryStream means decoding does not depend on the WinRT stream, which is
        // disposed when this method returns.
        var buffer = new MemoryStream();
        await managed.CopyToAsync(buffer);
        // Rewinds so the decoder starts at the first byte.
        buffer.Position = 0;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit instead of reading the stream later.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 64;
        image.StreamSource = buffer;
        image.EndInit();
        // Freezing makes the bitmap immutable, so it can be used from any thread.
        image.Freeze();
        return image;
    }

    public void Dispose() => _poll.Stop();
}
