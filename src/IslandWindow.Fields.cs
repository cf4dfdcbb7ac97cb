using System.Windows;
using System.Windows.Threading;
using WindowsNotch.Animation;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using WindowsNotch.Views;
using Color = System.Windows.Media.Color;

namespace WindowsNotch;

/// <summary>
/// The island's state: the services it shows, the springs its shape rides on, its timers and
/// flags, and the lengths and sizes its modes and its intro are built from.
/// </summary>
public partial class IslandWindow
{
    /// <summary>
    /// What the island is showing. Hidden is the default, so anything else counts as shown; Dot
    /// and Idle (1 and 2) are the two resting pills.
    /// </summary>
    private enum Mode
    {
        Hidden,
        Dot,
        Idle,
        Bubble,
        Music,
        MusicCard,
        Lyrics,
        Hud,
        Notification,
        Expanded,
        Intro,
        Peek,
        Visualizer,
        Settings,
        Notes,
    }

    // --- what it shows ---------------------------------------------------------------------

    private readonly IslandViewModel _vm;
    private readonly AppSettings _settings;
    private readonly MediaService _media;
    private readonly AudioService _audio;
    private readonly PowerService _power;
    private readonly NotificationService _notifications;
    private FullscreenWatcher? _fullscreen;
    private WallpaperService? _wallpaper;
    private ScreenSampler? _sampler;
    private SystemStats? _stats;
    private FrameCounter? _frames;
    private OverlayWindow? _overlay;

    // --- the shape: width, height, radius, drop below the edge, and how round the top is -----

    private Spring _w = null!, _h = null!, _r = null!, _y = null!, _t = null!;

    // --- timers ------------------------------------------------------------------------------

    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _progressTimer;
    private DispatcherTimer _hudTimer = null!;
    private DispatcherTimer _bannerTimer = null!;
    private DispatcherTimer _bubbleTimer = null!;
    private DispatcherTimer _comeBackTimer = null!;
    private DispatcherTimer _cursorTimer = null!;
    private DispatcherTimer _dragLeaveTimer = null!;
    private DispatcherTimer _guard = null!;
    private DispatcherTimer _introWatchdog = null!;
    private DispatcherTimer _lyricsTimer = null!;
    private DispatcherTimer? _dndRetry;
    private DispatcherTimer? _gameTimer;

    // --- what it is doing --------------------------------------------------------------------

    private bool _asleep;
    private bool _away;
    private bool _backdropShown;
    private bool _bannerActive;
    private bool _bubbleActive;
    private bool _bubbleIsNotification;
    private bool _capturing;
    private bool _carrying;
    private bool _clickThrough;
    private bool _comeBackDue;
    private bool _dndByLockIn;
    private bool _dndReady;
    private bool _dndWantedBefore;
    private bool _dragOver;
    private bool _editingNotes;
    private bool _expanded;
    private bool _frameLoopRunning;
    private bool _glance;
    private bool _glowAnimating;
    private bool _hiddenForFullscreen;
    private bool _homeAfterIntro;
    private bool _hovering;
    private bool _hudActive;
    private bool _introClockFromCheck;
    private bool _introHeldGlow;
    private bool _introHooked;
    private bool _justDragged;
    private bool _landing;
    private bool _lifted;
    private bool _lockInRunning;
    private bool _mid;
    private bool _noDwellUntilLeave;
    private bool _offscreen;
    private bool _overlayByHand;
    private bool _pausing;
    private bool _pinTallCanvas;
    private bool _returning;
    private bool _ringIsLockIn;
    private bool _sessionLocked;
    private bool _shapeStale;
    private bool _stillBackdrop;
    private bool _suppressNextUp;
    private bool _tucked;
    private bool _tuckFading;
    private bool _wasButtonDown;

    // Set by the checks in place of what the system says; null leaves it to the system.
    private bool? _fullscreenForCheck;
    private bool? _reduceMotionForCheck;
    private bool? _swappedForCheck;

    private double _beatFlash;
    private double _breathPhase;
    private double _driftClock;
    private double _dwell;
    private double _glowPending;
    private double _introFloor;
    private double _introSettle;
    private double _introTrace;
    private double _liveBass;
    private double _liveBeat;
    private double _livePulse;
    private double _pulse;
    private double _ringCelebrate;
    private double _ringClock;
    private double _ringShare;
    private double _shapeW, _shapeH, _shapeR, _shapeEar;
    private double _swirl;
    private double _yFloor;

    private int _dndAttempts;
    private int _guardTicks;
    private int _liveSeenBeats;
    private int _seenBeats;
    private int _shapeDraws;
    private int _windowMoves;
    private int _passed;
    private int _failed;

    /// <summary>Frames drawn since the last diagnostics line.</summary>
    private int FrameCount { get; set; }

    private nint _hwnd;
    private nint _monitor;
    private nint _displayNotification;
    private nint _foregroundBeforeNotes;
    private nint _game;
    private nint _lastGuardFront;
    private nint _lastSentAway;

    private Vector _awayAt;
    private Vector _offscreenShift;

    private TimeSpan _carryFrame;
    private TimeSpan _clockSkew;
    private TimeSpan _lastFrame;
    private TimeSpan _lastCpu;
    private TimeSpan? _comeBackForCheck;

    private DateTime _lastSentAwayAt;
    private DateTime _lyricsMissingUntil;
    private DateTime? _dwellSince;
    private DateTime? _introTimeForPictures;
    private DateTime? _outsideSince;
    private DateTime? _pressUpSince;

    private (Rect, Rect)? _displayForCheck;
    /// <summary>Where the window was last put, in physical pixels.</summary>
    private (int, int)? _placed;
    /// <summary>How many live lights are built, and at what size.</summary>
    private (int, double) _liveBuilt;
    /// <summary>The window's home position on its display, in physical pixels.</summary>
    private (int left, int top) _home;

    private Color? _glowOverride;
    private Color? _glowSource;
    private Action<double>? _glowTick;
    private Action<double>? _ringTick;
    /// <summary>The background's own motion per frame: the live lights, or a picture's drift.</summary>
    private Action<double>? _backdropTick;
    private Action? _heldBubble;
    private Action? _heldHud;
    private IntroRun? _intro;
    private PressState? _press;
    private TaskCompletionSource? _introDone;
    private Task? _wallpaperFirstLook;
    private Func<int, bool>? _keysForCheck;
    private Native.POINT _lastCursor;
    private Native.POINT? _simCursor;

    private string? _lastTrackKey;
    private string? _pendingSongBubble;
    /// <summary>The track the lyrics in hand belong to; null when none are.</summary>
    private string? _lyricsTrack;
    private LyricLine[]? _lyrics;
    private CancellationTokenSource? _lyricsCts;
    private LyricsState _lyricsState;

    // --- sizes -------------------------------------------------------------------------------

    /// <summary>How far the pill floats below the top edge.</summary>
    private const double FloatOffset = 12;
    private const double HeldLight = 0.8;
    private const double DockX = 36;
    private const double TallCanvasHeight = 460;
    private const double CardWithLyricsHeight = 180;
    /// <summary>Seconds a toss carries on at the speed it was let go with.</summary>
    private const double ThrowTime = 0.12;
    /// <summary>The share of the light at which the timer's ring takes it from the glow.</summary>
    private const double RingTakesOver = 0.6;
    /// <summary>A frame quicker than this many milliseconds counts as smooth.</summary>
    private const double SmoothFrameMs = 20;

    // --- the intro's timeline, in milliseconds -------------------------------------------------

    private const double IntroOpenAt = 400;
    private const double IntroTraceFrom = 520;
    private const double IntroGreetAt = 1000;
    private const double IntroMeetAt = 1200;
    private const double IntroSettleAt = 1300;
    private const double IntroEaseFrom = 1350;
    /// <summary>How fast, in DIPs a second, an upward flick must be to tuck the island away.</summary>
    private const double TuckFlick = 1400;
    private const double IntroRingBackFrom = 2000;
    private const double IntroEaseTo = 2200;
    private const double IntroEndAt = 2600;
    private const double IntroCalmAgainAt = 160;
    private const double IntroCalmFadeIn = 280;
    private const double IntroCalmFadeOut = 1900;
    private const double IntroCalmEndAt = 2280;
    private const int IntroPreviewAfter = 450;
    private const int IntroPreviewFade = 300;
    private const int IntroWaitAtLeast = 500;
    private const int IntroWaitAtMost = 3000;
    private const int IntroWallpaperWait = 800;
    /// <summary>How many smooth frames in a row show the desktop draws smoothly.</summary>
    private const int IntroSmoothFrames = 20;

    // --- the gaming overlay's hotkey, Ctrl+Alt+G ----------------------------------------------

    private const int HotkeyId = 20039;
    private const uint VK_G = 0x47;
}
