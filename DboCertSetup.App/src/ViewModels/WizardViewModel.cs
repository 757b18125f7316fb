/*
 * Drives a single-window setup wizard with two tracks. One track checks the system, installs a
 * bank root certificate and links a personal certificate to a key container on a token. The other
 * previews and installs a set of Ministry certificates into Windows stores. Each button is a
 * RelayCommand that logs the click, then runs a workflow call through Run, which sets IsBusy,
 * clears and records errors, and always resets IsBusy. The results land in private fields, and
 * each change is pushed to the view with explicit property-change notifications. The current
 * screen decides the step strip, which commands are enabled and whether a timer keeps polling the
 * token for a matching key.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Services;
using DboCertSetup.Windows.Diagnostics;
using Microsoft.Win32;

namespace DboCertSetup.App.ViewModels;

/// <summary>Основной мастер одного окна.</summary>
public sealed class WizardViewModel : ObservableObject
{
    /// <summary>
    /// Workflow and service objects are injected once and kept for the view model's whole life;
    /// every call into them below goes through these fields.
    /// </summary>
    private readonly CertificateWorkflow _bank;
    private readonly MincifryWorkflow _mincifry;
    private readonly PersonalWorkflow _personal;
    private readonly ISystemDiagnosticsService _diagnostics;
    private readonly IYandexGostService _yandex;
    private readonly ICertificateFileService _files;
    private readonly IReportService _reports;
    private readonly ISessionLog _log;

    /// <summary>
    /// Screen, busy flag and error pair form the shared UI state; the error pair is cleared by Run
    /// and by any real screen change.
    /// </summary>
    private ScreenId _screen;
    private bool _busy;
    private string? _errorCode;
    private string? _errorMessage;

    /// <summary>
    /// Results of the last diagnose, root preview, personal inspection and Ministry preview; the
    /// derived properties below read only these fields, so each assignment must be followed by the
    /// matching notifications.
    /// </summary>
    private DiagnoseReport? _diagnose;
    private RootPreview? _root;
    private bool _confirmRoot;
    private PersonalInspect? _personalInspect;
    /// <summary>
    /// Raw bytes of the chosen certificate file, set only after a successful inspection; it is
    /// reused for every token rescan and for the import.
    /// </summary>
    private byte[]? _personalBytes;
    private string _installNote = "";
    private string _gostNote = "";
    private bool _gostEnableAllowed;
    private string _importNote = "";
    private string _reportNote = "";
    private bool _dropOver;
    private bool _personalImported;
    private MincifryPreview? _mincifryPreview;
    private bool _confirmMincifry;

    /// <summary>
    /// Step titles for the strip; RefreshSteps indexes into one of these arrays by screen, so their
    /// order must match the indexes in its switch.
    /// </summary>
    private static readonly string[] CrSteps = { "Проверка системы", "Корневой УЦ", "Личный сертификат", "Готово" };
    private static readonly string[] MincSteps = { "Сертификаты НУЦ", "Установка", "Готово" };

    public WizardViewModel(
        CertificateWorkflow bank,
        MincifryWorkflow mincifry,
        PersonalWorkflow personal,
        ISystemDiagnosticsService diagnostics,
        IYandexGostService yandex,
        ICertificateFileService files,
        IReportService reports,
        ISessionLog log)
    {
        _bank = bank;
        _mincifry = mincifry;
        _personal = personal;
        _diagnostics = diagnostics;
        _yandex = yandex;
        _files = files;
        _reports = reports;
        _log = log;

        // The timer is created stopped; only UpdateTokenWatch starts or stops it, so the
        // 2.5-second polling runs only while waiting on the token screen.
        _tokenWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _tokenWatch.Tick += async (_, _) => await ScanPersonalContainersQuietAsync();

        // The logged button label changes on the final Ministry screen, but the action is always a
        // return to Home.
        GoHomeCommand = new RelayCommand(() => Click(CurrentScreen == ScreenId.MincifryFinish ? "К выбору задачи" : "Назад", () => SetScreen(ScreenId.Home)), () => !IsBusy);
        StartCrCommand = new RelayCommand(() => Click("Цифровой рубль (ДБО ЮЛ)", () => SetScreen(ScreenId.CbTracks)), () => !IsBusy);
        StartMincifryCommand = new RelayCommand(() => ClickAsync("Сертификаты Минцифры для Windows", LoadMincifryAsync), () => !IsBusy);
        StartDiagnoseCommand = new RelayCommand(() => ClickAsync("Начать проверку", RunDiagnoseAsync), () => !IsBusy);
        BackToS1Command = new RelayCommand(() => Click("Назад", () => SetScreen(ScreenId.CbTracks)), () => !IsBusy);
        // Continuing is allowed only after a diagnose exists and neither the csp nor the plugin
        // component is in the error state.
        ContinueFromDiagnoseCommand = new RelayCommand(() => ClickAsync("Продолжить", LoadRootAsync), () => !IsBusy && CanContinueDiagnose);
        BackToS2Command = new RelayCommand(() => Click("Назад", () => SetScreen(ScreenId.SystemDiag)), () => !IsBusy);
        // The root command is enabled either when the root is already present (it then only moves
        // on) or when the user has ticked the confirmation box.
        InstallRootCommand = new RelayCommand(() => ClickAsync(_root?.AlreadyInstalled == true ? "Продолжить" : "Установить", InstallRootAsync), () => !IsBusy && (_root?.AlreadyInstalled == true || _confirmRoot));
        // Any pending error code blocks the move to the personal step, for example after a failed
        // root install.
        ContinueToPersonalCommand = new RelayCommand(() => Click("К личному сертификату", () => SetScreen(ScreenId.PersonalCertNoFile)), () => !IsBusy && string.IsNullOrEmpty(_errorCode));
        BackFromPersonalCommand = new RelayCommand(() => Click("Назад", BackFromPersonal), () => !IsBusy);
        BackFromInstallCommand = new RelayCommand(() => Click("Назад", RefreshRootAndShowPreview), () => !IsBusy);
        BackFromMincInstallCommand = new RelayCommand(() => Click("Назад", () => SetScreen(ScreenId.MincifryInfo)), () => !IsBusy);
        PickFileCommand = new RelayCommand(() => ClickAsync("Выбрать файл", PickFileAsync), () => !IsBusy);
        BackToFileCommand = new RelayCommand(() => Click("Другой файл", () => SetScreen(ScreenId.PersonalCertNoFile)), () => !IsBusy);
        // Import stays disabled until the latest inspection reports a container whose public key
        // matches the chosen certificate.
        ImportPersonalCommand = new RelayCommand(() => ClickAsync("Импортировать", ImportPersonalAsync), () => !IsBusy && HasMatchingContainer);
        RescanPersonalCommand = new RelayCommand(() => ClickAsync("Проверить носитель", RescanPersonalAsync), CanRescanPersonal);
        EnableGostCommand = new RelayCommand(() => ClickAsync("Включить ГОСТ TLS", EnableGostAsync), () => !IsBusy && _gostEnableAllowed);
        SaveReportCommand = new RelayCommand(() => ClickAsync("Сохранить отчёт", SaveReportAsync), () => !IsBusy);
        SaveLogCommand = new RelayCommand(() => Click("Сохранить журнал", SaveLog), () => !IsBusy && _log.HasContent);
        CloseCommand = new RelayCommand(() => Click("Закрыть", CloseApp), () => !IsBusy);
        InstallMincifryCommand = new RelayCommand(() => ClickAsync(_mincifryPreview?.AllInstalled == true ? "Продолжить" : "Установить", InstallMincifryAsync), CanInstallMincifry);
        ContinueMincifryReadyCommand = new RelayCommand(() => Click("Готово", () => SetScreen(ScreenId.MincifryFinish)), () => !IsBusy && string.IsNullOrEmpty(_errorCode) && MincifryAllInstalled);
        // This skip command's condition depends only on the Ministry preview reporting everything
        // installed.
        SkipMincifryInstallCommand = new RelayCommand(() => Click("Продолжить без установки", () => SetScreen(ScreenId.MincifryFinish)), () => _mincifryPreview?.AllInstalled == true);

        // The initial screen is never assigned through CurrentScreen, so its setter never logs it;
        // the constructor writes that first log line itself.
        _log.Ui($"Открыт экран «{ScreenTitle(ScreenId.Home)}».");
    }

    public ObservableCollection<StepItem> Steps { get; } = new();
    public ObservableCollection<CheckItem> DiagnoseItems { get; } = new();
    public ObservableCollection<CheckItem> PersonalContainers { get; } = new();
    public ObservableCollection<MincifryRow> MincifryItems { get; } = new();

    /// <summary>
    /// Setting the same screen again returns early, so none of the logging, step rebuild, command
    /// requery or token-watch update runs for a repeat.
    /// </summary>
    public ScreenId CurrentScreen
    {
        get => _screen;
        private set
        {
            if (!SetProperty(ref _screen, value))
            {
                return;
            }

            _log.Ui($"Открыт экран «{ScreenTitle(value)}».");

            OnPropertyChanged(nameof(TrackTitle));
            OnPropertyChanged(nameof(ShowSteps));
            RefreshSteps();
            RaiseNav();
            UpdateTokenWatch();
        }
    }

    /// <summary>
    /// Any busy change requeries every command and re-evaluates the token watch, which is paused
    /// while an action runs.
    /// </summary>
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (SetProperty(ref _busy, value))
            {
                RaiseNav();
                UpdateTokenWatch();
            }
        }
    }

    /// <summary>
    /// Only the message decides whether an error is shown; the code is kept for the gate on the
    /// personal-step command and for the log.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);
    public string? ErrorCode => _errorCode;
    public string? ErrorMessage => _errorMessage;

    public bool DropOver
    {
        get => _dropOver;
        set
        {
            if (SetProperty(ref _dropOver, value))
            {
                OnPropertyChanged(nameof(DropHint));
            }
        }
    }

    public string DropHint => _dropOver ? "Отпустите файл сертификата" : "Перетащите файл сюда";

    /// <summary>
    /// Null-propagation makes this false when nothing has been inspected yet; it is true only for
    /// an inspection that returned an empty container list.
    /// </summary>
    public bool ShowNoContainers => _personalInspect?.Containers?.Count == 0;

    /// <summary>
    /// The null-forgiving access is sound here because HasMatchingContainer is true only when the
    /// inspection exists; with a match and two or more containers the multi-key text is chosen.
    /// </summary>
    public string PersonalSub => !HasMatchingContainer
        ? "Вставьте носитель с ключом. Поиск идёт сам — мастер заново открывать не нужно."
        : _personalInspect!.Containers.Count > 1
            ? "На носителе несколько ключей. Для выбранного сертификата будет использован только ключ со знаком «верно». Остальные ключи не изменяются."
            : "Найден ключ, который относится к выбранному сертификату.";

    public string GostStatusTitle => GostOn ? "ГОСТ TLS включён" : "ГОСТ TLS";

    /// <summary>
    /// The GOST flag has three states: true gives the enabled text, false the disabled text, and
    /// null (or no diagnose yet) the text asking for a manual check.
    /// </summary>
    public string GostStatusDetail
    {
        get
        {
            if (GostOn)
            {
                return "Подключение по ГОСТ включено. В настройки браузера заходить не нужно.";
            }

            return GostOff
                ? "Подключение по ГОСТ выключено. Включите его из этой программы после подтверждения."
                : "Значения галочки ГОСТ в файле Яндекс Браузера нет. Проверьте её вручную.";
        }
    }

    /// <summary>
    /// The first text is used only when a diagnose exists and reports both a provider and the TLS
    /// block; every other case, including no diagnose, gets the policy text.
    /// </summary>
    public string GostUnknownDetail =>
        _diagnose is { GostHasProvider: true, GostHasTlsBlock: true }
            ? "КриптоПро в браузере виден, но Яндекс не записал в файл значение галочки ГОСТ. Откройте: Настройки → Системные → Сеть → «Подключаться к сайтам, использующим шифрование по ГОСТ»."
            : "Так бывает в корпоративном Яндекс Браузере и при политике. Откройте браузер: Настройки → Системные → Сеть → «Подключаться к сайтам, использующим шифрование по ГОСТ».";

    public string GostStatusKind => GostOn ? "ok" : "warn";

    public string PersonalFinishTitle => "Личный сертификат";

    /// <summary>
    /// Before import a warning is shown; after import the note written by ImportPersonalAsync is
    /// preferred over the fixed fallback text.
    /// </summary>
    public string PersonalFinishDetail
    {
        get
        {
            if (!_personalImported)
            {
                return "Импорт не выполнен.";
            }

            if (!string.IsNullOrEmpty(_importNote))
            {
                return _importNote;
            }

            return "Помещён в «Личное» и связан с контейнером.";
        }
    }

    public string PersonalFinishKind => _personalImported ? "ok" : "warn";

    /// <summary>
    /// When GOST is neither on nor off, the finish screen reuses the same guidance as the unknown
    /// state.
    /// </summary>
    public string YandexFinishDetail
    {
        get
        {
            if (GostOn)
            {
                return "Подключение по ГОСТ включено. Войдите в ДБО ЮЛ через Яндекс Браузер.";
            }

            return GostOff
                ? "Подключение по ГОСТ не включено. Включите его на шаге проверки, затем войдите в ДБО ЮЛ через Яндекс Браузер."
                : GostUnknownDetail;
        }
    }

    public bool CanLeaveFailedInstall => !IsBusy;

    /// <summary>
    /// The pattern binds tighter than &amp;&amp;, so window closing is blocked only while busy and
    /// on one of the four install screens.
    /// </summary>
    public bool BlockWindowClose => IsBusy && CurrentScreen is ScreenId.CbRootCert or ScreenId.CbRootInstalled or ScreenId.MincifryInfo or ScreenId.MincifryInstall;

    public string TrackTitle => CurrentScreen is ScreenId.MincifryInfo or ScreenId.MincifryInstall or ScreenId.MincifryFinish
        ? "Минцифры"
        : "Цифровой рубль";

    /// <summary>
    /// Home is the only screen without the step strip.
    /// </summary>
    public bool ShowSteps => CurrentScreen != ScreenId.Home;

    public DiagnoseReport? Diagnose => _diagnose;
    public RootPreview? Root => _root;
    public PersonalInspect? Personal => _personalInspect;
    public MincifryPreview? Mincifry => _mincifryPreview;
    public string InstallNote => _installNote;
    public string GostNote => _gostNote;
    public string ImportNote => _importNote;
    public string ReportNote => _reportNote;
    public bool PersonalImported => _personalImported;

    /// <summary>
    /// GostOn and GostOff are both false with no diagnose, so the unknown, warning and enable flags
    /// also stay off until a diagnose has run.
    /// </summary>
    public bool GostOn => _diagnose?.GostTlsEnabled == true;
    public bool GostOff => _diagnose?.GostTlsEnabled == false;
    public bool ShowGostUnknown => _diagnose is { GostTlsEnabled: null };
    public bool ShowYandexRunningWarning => _diagnose is { YandexRunning: true } && GostOff;
    public bool ShowGostEnable => GostOff;
    /// <summary>
    /// Without a diagnose the hint falls back to the static path on SystemDiagnosticsService.
    /// </summary>
    public string GostTlsHint => _diagnose?.GostTlsPath ?? SystemDiagnosticsService.GostTlsPath;

    /// <summary>
    /// Each real toggle is logged and requeries the install command, whose enabled state depends on
    /// this flag.
    /// </summary>
    public bool ConfirmRoot
    {
        get => _confirmRoot;
        set
        {
            if (SetProperty(ref _confirmRoot, value))
            {
                LogMark("Установить в «Доверенные корневые центры сертификации»", value);
                InstallRootCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool ConfirmMincifry
    {
        get => _confirmMincifry;
        set
        {
            if (SetProperty(ref _confirmMincifry, value))
            {
                LogMark("Установить сертификаты НУЦ Минцифры в хранилища Windows", value);
                InstallMincifryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The enable command depends on this flag; EnableGostAsync clears it once the browser reports
    /// GOST on, which disables the button again.
    /// </summary>
    public bool GostEnableAllowed
    {
        get => _gostEnableAllowed;
        set
        {
            if (SetProperty(ref _gostEnableAllowed, value))
            {
                LogMark("Разрешаю включить ГОСТ TLS в профиле Яндекс Браузера", value);
                EnableGostCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Only csp and plugin errors block: a component with Id "plugin" and State "error" makes this
    /// false, while an error on any other Id does not.
    /// </summary>
    public bool CanContinueDiagnose =>
        _diagnose is not null
        && !_diagnose.Components.Any(c => c.State == "error" && c.Id is "csp" or "plugin");

    public bool RootAlreadyInstalled => _root?.AlreadyInstalled == true;
    public bool MincifryAllInstalled => _mincifryPreview?.AllInstalled == true;

    /// <summary>
    /// Null-propagation turns a missing inspection into false rather than an exception.
    /// </summary>
    public bool HasMatchingContainer => _personalInspect?.Containers.Any(c => c.MatchesPublicKey) == true;

    /// <summary>
    /// The waiting hint appears only on the token screen after a file was chosen and while no
    /// matching key has been seen.
    /// </summary>
    public bool ShowWaitingForToken =>
        CurrentScreen == ScreenId.PersonalCertOnToken
        && _personalBytes is not null
        && !HasMatchingContainer;

    public RelayCommand GoHomeCommand { get; }
    public RelayCommand StartCrCommand { get; }
    public RelayCommand StartMincifryCommand { get; }
    public RelayCommand StartDiagnoseCommand { get; }
    public RelayCommand BackToS1Command { get; }
    public RelayCommand ContinueFromDiagnoseCommand { get; }
    public RelayCommand BackToS2Command { get; }
    public RelayCommand InstallRootCommand { get; }
    public RelayCommand ContinueToPersonalCommand { get; }
    public RelayCommand BackFromPersonalCommand { get; }
    public RelayCommand BackFromInstallCommand { get; }
    public RelayCommand BackFromMincInstallCommand { get; }
    public RelayCommand PickFileCommand { get; }
    public RelayCommand BackToFileCommand { get; }
    public RelayCommand ImportPersonalCommand { get; }
    public RelayCommand RescanPersonalCommand { get; }
    public RelayCommand EnableGostCommand { get; }
    public RelayCommand SaveReportCommand { get; }
    public RelayCommand SaveLogCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand InstallMincifryCommand { get; }
    public RelayCommand ContinueMincifryReadyCommand { get; }
    public RelayCommand SkipMincifryInstallCommand { get; }

    /// <summary>Файл миновал выбор через кнопку — перетащили на окно.</summary>
    public async Task HandleDroppedFileAsync(string path)
    {
        // Drops on any other screen are rejected with a coded error instead of being inspected.
        if (CurrentScreen is not (ScreenId.PersonalCertNoFile or ScreenId.PersonalCertOnToken))
        {
            SetError("DROP_STEP", "Сначала дойдите до шага «Личный сертификат», затем перетащите файл в окно.");
            return;
        }

        _log.Ui($"На экран «{ScreenTitle(CurrentScreen)}» помещён файл «{Path.GetFileName(path)}».");

        // Inspection errors are caught inside Run, so this catch mostly handles a failed file
        // read; SetError runs after SetScreen so the screen change does not clear the message.
        try
        {
            var bytes = _files.Read(path);
            await OnPickedAsync(bytes);
        }
        catch (Exception ex)
        {
            SetScreen(ScreenId.PersonalCertNoFile);
            SetError(ex);
        }
    }

    private async Task RunDiagnoseAsync()
    {
        // The screen is switched after the items are rebuilt, and the GOST notifications are
        // raised last so all derived texts read the new report.
        await Run(async () =>
        {
            _diagnose = await _diagnostics.DiagnoseAsync();
            RefreshDiagnoseItems();
            SetScreen(ScreenId.SystemDiag);
            NotifyGost();
        });
    }

    private async Task LoadRootAsync()
    {
        // The work is synchronous but is wrapped in Run to get the busy flag and error capture.
        await Run(() =>
        {
            RefreshRootAndShowPreview();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The preview is re-read every time, and the confirmation is reset so a tick from an earlier
    /// visit never authorises a new install.
    /// </summary>
    private void RefreshRootAndShowPreview()
    {
        _root = _bank.PreviewBankRoot();
        ConfirmRoot = false;
        OnPropertyChanged(nameof(Root));
        OnPropertyChanged(nameof(RootAlreadyInstalled));
        SetScreen(ScreenId.CbRootCert);
    }

    private async Task InstallRootAsync()
    {
        // An already installed root needs no install, so the button simply moves on to the
        // personal step.
        if (_root?.AlreadyInstalled == true)
        {
            SetScreen(ScreenId.PersonalCertNoFile);
            return;
        }

        await Run(async () =>
        {
            var r = await _bank.InstallBankRootAsync(confirmed: true);
            // The store is read again after the install call, and that fresh preview, not the
            // returned result, decides success.
            _root = _bank.PreviewBankRoot();
            OnPropertyChanged(nameof(Root));
            OnPropertyChanged(nameof(RootAlreadyInstalled));

            if (_root?.AlreadyInstalled != true)
            {
                // Thrown inside Run, this becomes a STORE_ADD error shown on the root screen,
                // because the screen change below is never reached.
                throw AppException.Coded("STORE_ADD", "Операция установки сертификата в «Доверенные корневые центры сертификации» была отклонена.");
            }

            _installNote = r.AlreadyPresent
                ? "Сертификат уже был в «Доверенные корневые центры сертификации». Повторно не добавлялся."
                : "Добавлен в «Доверенные корневые центры сертификации».";
            OnPropertyChanged(nameof(InstallNote));
            SetScreen(ScreenId.CbRootInstalled);
        });
    }

    private async Task LoadMincifryAsync()
    {
        await Run(() =>
        {
            _mincifryPreview = _mincifry.Preview();
            // The confirmation box is reset on each load so an earlier tick cannot carry over to a
            // fresh preview.
            ConfirmMincifry = false;
            RefreshMincifry();
            SetScreen(ScreenId.MincifryInfo);
            return Task.CompletedTask;
        });
    }

    private async Task InstallMincifryAsync()
    {
        if (_mincifryPreview?.AllInstalled == true)
        {
            SetScreen(ScreenId.MincifryFinish);
            return;
        }

        await Run(() =>
        {
            // Install returns a new preview; if some items are still missing the user stays on the
            // info screen with rows showing their state.
            _mincifryPreview = _mincifry.Install(confirmed: true);
            RefreshMincifry();
            SetScreen(_mincifryPreview.AllInstalled ? ScreenId.MincifryFinish : ScreenId.MincifryInfo);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The same rule as InstallRootCommand: enabled when everything is installed already or the
    /// user has confirmed, and never while busy.
    /// </summary>
    private bool CanInstallMincifry()
    {
        if (IsBusy)
        {
            return false;
        }

        return _mincifryPreview?.AllInstalled == true || _confirmMincifry;
    }

    private async Task PickFileAsync()
    {
        // The file dialog runs before Run, so the wizard is not marked busy while the dialog is
        // open.
        var dlg = new OpenFileDialog
        {
            Filter = "Сертификат (*.cer)|*.cer",
            CheckFileExists = true,
        };

        if (dlg.ShowDialog() != true)
        {
            _log.Ui("Диалог выбора файла закрыт без выбора.");
            return;
        }

        _log.Ui($"Выбран файл «{Path.GetFileName(dlg.FileName)}».");

        try
        {
            var bytes = _files.Read(dlg.FileName);
            await OnPickedAsync(bytes);
        }
        catch (Exception ex)
        {
            SetScreen(ScreenId.PersonalCertNoFile);
            SetError(ex);
        }
    }

    private async Task OnPickedAsync(byte[] bytes)
    {
        await Run(() =>
        {
            // The bytes are stored only after Inspect succeeds; if it throws, the previous bytes
            // and screen stay as they were.
            _personalInspect = _personal.Inspect(bytes);
            _personalBytes = bytes;
            RefreshPersonal();
            SetScreen(ScreenId.PersonalCertOnToken);
            // Needed when a second file is chosen on the token screen: the screen does not change,
            // so the setter's own UpdateTokenWatch does not run. While Run is busy this call keeps
            // the timer off; the IsBusy reset in Run's finally starts it.
            UpdateTokenWatch();
            return Task.CompletedTask;
        });
    }

    private async Task ImportPersonalAsync()
    {
        if (_personalBytes is null)
        {
            return;
        }

        // The first container with a matching public key is used; when none matches an empty id is
        // passed.
        var matched = _personalInspect?.Containers.FirstOrDefault(c => c.MatchesPublicKey);

        await Run(async () =>
        {
            var r = await _personal.ImportAsync(_personalBytes!, matched?.Id ?? "", true);

            _personalImported = true;
            // The note names the linked container when one matched and falls back to a generic
            // text otherwise.
            _importNote = matched is null
                ? "Сертификат помещён в «Личное» и связан с контейнером по открытому ключу."
                : $"Связан с {matched.Label}.";
            OnPropertyChanged(nameof(PersonalImported));
            OnPropertyChanged(nameof(ImportNote));
            OnPropertyChanged(nameof(PersonalFinishDetail));
            OnPropertyChanged(nameof(PersonalFinishKind));
            SetScreen(ScreenId.CbPersonalFinish);
        });
    }

    private async Task EnableGostAsync()
    {
        await Run(async () =>
        {
            // Enable runs synchronously; the diagnose that follows reads back the browser's actual
            // state, which then drives every GOST text.
            var r = _yandex.Enable(confirmed: true);
            _gostNote = r.Detail;
            OnPropertyChanged(nameof(GostNote));
            _diagnose = await _diagnostics.DiagnoseAsync();
            RefreshDiagnoseItems();
            // Only a confirmed on state clears the permission; if the flag is still false or
            // unknown the tick stays so the user can retry.
            if (_diagnose.GostTlsEnabled == true)
            {
                GostEnableAllowed = false;
            }
            NotifyGost();
        });
    }

    private void SaveLog()
    {
        // The default name carries a timestamp down to the second, so repeated saves in a session
        // suggest distinct names.
        var dlg = new SaveFileDialog
        {
            FileName = $"dbo-cert-setup-{DateTime.Now:yyyy-MM-dd-HHmmss}.log",
            Filter = "Журнал (*.log)|*.log|Текст (*.txt)|*.txt",
            AddExtension = true,
            DefaultExt = "log",
        };

        if (dlg.ShowDialog() != true)
        {
            _log.Ui("Диалог сохранения журнала закрыт без сохранения.");
            return;
        }

        // This runs outside Run, so a failed export shows an error without touching the busy flag
        // or clearing an earlier error first.
        try
        {
            _log.Export(dlg.FileName);
            _log.Ui($"Журнал сохранён в «{Path.GetFileName(dlg.FileName)}».");
        }
        catch (Exception ex)
        {
            SetError(ex);
        }
    }

    private async Task SaveReportAsync()
    {
        // The report is built from the state at click time, before the dialog opens; Os is null
        // when no diagnose has run.
        var input = new SetupReportInput
        {
            Os = _diagnose?.Os,
            Diagnose = _diagnose,
            Root = _root,
            Personal = _personalInspect,
            PersonalImported = _personalImported,
            ImportNote = _importNote,
            GostOn = GostOn,
            LogPath = _log.Path,
        };

        var body = SetupReportBuilder.Build(input);
        var dlg = new SaveFileDialog
        {
            FileName = SetupReportBuilder.FileName(DateTime.Now),
            Filter = "Текстовый отчёт (*.txt)|*.txt",
            AddExtension = true,
            DefaultExt = "txt",
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Only the write itself is wrapped in Run, so cancelling the dialog leaves the busy flag
        // and any shown error untouched.
        await Run(() =>
        {
            _reports.Save(dlg.FileName, body);
            _reportNote = "Отчёт сохранён: " + dlg.FileName;
            OnPropertyChanged(nameof(ReportNote));
            return Task.CompletedTask;
        });
    }

    private void Click(string button, Action action)
    {
        // The click is logged before the action so the log shows the screen it was pressed on, not
        // the screen the action leads to.
        _log.Ui($"Нажата кнопка «{button}» на экране «{ScreenTitle(CurrentScreen)}».");
        action();
    }

    private async Task ClickAsync(string button, Func<Task> action)
    {
        _log.Ui($"Нажата кнопка «{button}» на экране «{ScreenTitle(CurrentScreen)}».");
        await action();
    }

    private void LogMark(string label, bool on)
    {
        _log.Ui(on
            ? $"Установлена отметка «{label}» на экране «{ScreenTitle(CurrentScreen)}»."
            : $"Снята отметка «{label}» на экране «{ScreenTitle(CurrentScreen)}».");
    }

    /// <summary>
    /// Screens without a title here are logged by their enum name.
    /// </summary>
    private static string ScreenTitle(ScreenId id) => id switch
    {
        ScreenId.Home => "Главная",
        ScreenId.CbTracks => "Цифровой рубль",
        ScreenId.SystemDiag => "Проверка компонентов",
        ScreenId.CbRootCert => "Корневой сертификат",
        ScreenId.CbRootInstalled => "Корневой сертификат установлен",
        ScreenId.PersonalCertNoFile => "Личный сертификат — выбор файла",
        ScreenId.PersonalCertOnToken => "Личный сертификат — носитель",
        ScreenId.CbPersonalFinish => "Готово",
        ScreenId.MincifryInfo => "Сертификаты Минцифры",
        ScreenId.MincifryInstall => "Установка сертификатов Минцифры",
        ScreenId.MincifryFinish => "Минцифры — готово",
        _ => id.ToString(),
    };

    private static void CloseApp()
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Every exception from the action is turned into a shown error, and the finally resets IsBusy
    /// so commands re-enable even on failure.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        IsBusy = true;
        ClearError();

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            SetError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SetScreen(ScreenId id)
    {
        // An error survives only a SetScreen to the same screen; any real navigation drops it.
        if (_screen != id)
        {
            ClearError();
        }

        CurrentScreen = id;
    }

    private void ClearError()
    {
        _errorCode = null;
        _errorMessage = null;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorCode));
        OnPropertyChanged(nameof(ErrorMessage));
    }

    /// <summary>
    /// Coded application errors keep their code and user text; any other exception is shown with
    /// the generic code ERROR and its raw message.
    /// </summary>
    private void SetError(Exception ex)
    {
        if (ex is AppException coded)
        {
            SetError(coded.Code, coded.UserMessage);
            return;
        }

        SetError("ERROR", ex.Message);
    }

    /// <summary>
    /// Each error is also written to the session log together with the current screen title.
    /// </summary>
    private void SetError(string code, string message)
    {
        _errorCode = code;
        _errorMessage = message;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorCode));
        OnPropertyChanged(nameof(ErrorMessage));
        _log.Ui($"Ошибка на экране «{ScreenTitle(CurrentScreen)}». {message}");
    }

    private void RefreshDiagnoseItems()
    {
        // With no report the list is just emptied and no other notification is raised.
        DiagnoseItems.Clear();
        if (_diagnose is null)
        {
            return;
        }

        foreach (var c in _diagnose.Components)
        {
            DiagnoseItems.Add(CheckItem.From(c));
        }

        OnPropertyChanged(nameof(Diagnose));
        OnPropertyChanged(nameof(CanContinueDiagnose));

        // The debug line records every derived GOST flag so the log explains which panels the user
        // saw.
        _log.Debug(
            $"Экран проверки компонентов. ГОСТ TLS включён: {(GostOn ? "да" : "нет")}. "
            + $"ГОСТ TLS выключен: {(GostOff ? "да" : "нет")}. "
            + $"Значение не определено: {(ShowGostUnknown ? "да" : "нет")}. "
            + $"Предложение включить из программы: {(ShowGostEnable ? "да" : "нет")}. "
            + $"Предупреждение о запущенном браузере: {(ShowYandexRunningWarning ? "да" : "нет")}. "
            + $"Переход далее разрешён: {(CanContinueDiagnose ? "да" : "нет")}. "
            + $"Яндекс Браузер запущен: {(_diagnose!.YandexRunning ? "да" : "нет")}. "
            + $"Поставщик КриптоПро в браузере: "
            + $"{(_diagnose.GostHasProvider == true ? "да" : _diagnose.GostHasProvider == false ? "нет" : "сведения отсутствуют")}. "
            + $"Блок ssl.tlsgost: {(_diagnose.GostHasTlsBlock ? "обнаружен" : "не обнаружен")}.");
    }

    private void RefreshPersonal()
    {
        PersonalContainers.Clear();
        if (_personalInspect is null)
        {
            return;
        }

        foreach (var c in _personalInspect.Containers)
        {
            // One row per container: a match gets a tick and ok style, others a dash and neutral
            // style.
            PersonalContainers.Add(new CheckItem
            {
                Icon = c.MatchesPublicKey ? "✓" : "–",
                Kind = c.MatchesPublicKey ? "ok" : "neutral",
                Title = c.Label,
                Detail = c.MatchesPublicKey
                    ? "Этот ключ относится к выбранному сертификату. При импорте сертификат будет связан с ним."
                    : "Другой ключ на носителе. К выбранному сертификату он не относится и не будет изменён.",
            });
        }

        OnPropertyChanged(nameof(Personal));
        OnPropertyChanged(nameof(HasMatchingContainer));
        OnPropertyChanged(nameof(ShowNoContainers));
        OnPropertyChanged(nameof(ShowWaitingForToken));
        OnPropertyChanged(nameof(PersonalSub));
        // Both commands depend on the inspection, so they are requeried after every refresh.
        ImportPersonalCommand.RaiseCanExecuteChanged();
        RescanPersonalCommand.RaiseCanExecuteChanged();
    }

    // ---------------- ожидание носителя / непрерывная проверка ----------------

    private readonly DispatcherTimer _tokenWatch;
    /// <summary>
    /// Guards against overlapping scans from the timer, a delayed rescan and the manual button; it
    /// also disables the manual button during a scan.
    /// </summary>
    private bool _tokenScanRunning;

    // Устройство только что сообщило, что его состав изменился — это событие может прийти
    // раньше, чем тот же Windows-процесс начнёт видеть появившийся дисковод. Поэтому после
    // события проверка повторяется ещё через полторы секунды, а не считается законченной.
    private int _tokenRescanGen;

    /// <summary>
    /// Windows не всегда сообщает о появлении нового дисковода Рутокена всего процесса.
    /// Без этого сообщения остаётся только периодическая проверка: она далее продолжается
    /// каждые пару секунд, пока ключ не обнаружен. Проверка выключается после успешного
    /// совпадения или ухода с экрана.
    /// </summary>
    public void NotifyTokenMayHaveChanged()
    {
        // Device events outside the token screen, or before a file was chosen, are ignored.
        if (CurrentScreen != ScreenId.PersonalCertOnToken || _personalBytes is null)
        {
            return;
        }

        var gen = Interlocked.Increment(ref _tokenRescanGen);
#pragma warning disable CS4014
        DelayTokenRescanAsync(gen);
#pragma warning restore CS4014
    }

    /// <summary>
    /// Bumping the generation cancels any pending delayed rescan, not only the timer; a later
    /// UpdateTokenWatch can start the timer again.
    /// </summary>
    public void StopWatching()
    {
        _tokenWatch.Stop();
        Interlocked.Increment(ref _tokenRescanGen);
    }

    /// <summary>
    /// The manual rescan is also unavailable while a quiet scan is already running.
    /// </summary>
    private bool CanRescanPersonal() =>
        !IsBusy && CurrentScreen == ScreenId.PersonalCertOnToken && _personalBytes is not null && !_tokenScanRunning;

    private async Task RescanPersonalAsync()
    {
        // Нажатие вручную полностью заменяет проверку: отложенный повтор, запущенный от
        // устройства раньше, уже не имеет смысла.
        Interlocked.Increment(ref _tokenRescanGen);
        await ScanPersonalContainersQuietAsync();
    }

    private async Task DelayTokenRescanAsync(int gen)
    {
        // The 1.5-second wait gives the process time to see the new drive before reading it.
        await Task.Delay(1500);
        if (gen != _tokenRescanGen)
        {
            return;
        }

        await ScanPersonalContainersQuietAsync();
    }

    /// <summary>
    /// Проверка без оверлея «идёт действие» и без сброса текста на экране: неудачная
    /// попытка чтения носителя молча пропускается.
    /// </summary>
    private async Task ScanPersonalContainersQuietAsync()
    {
        // Silently does nothing when a scan is in progress, a visible action runs, the user left
        // the token screen or no file was chosen.
        if (_tokenScanRunning || IsBusy || CurrentScreen != ScreenId.PersonalCertOnToken || _personalBytes is null)
        {
            return;
        }

        _tokenScanRunning = true;
        RescanPersonalCommand.RaiseCanExecuteChanged();

        try
        {
            // Синхронное чтение тянет за собой дисковод и время — в фоновом потоке, чтобы
            // окно при этом не зависало.
            byte[] bytes = _personalBytes!;
            PersonalInspect? result;
            try
            {
                // Any failure of this read is swallowed by the catch; the finally still resets the
                // scan flag.
                result = await Task.Run(() => _personal.Inspect(bytes, quiet: true));
            }
            catch
            {
                return;
            }

            // The user may have navigated away during the background read, so a late result is
            // dropped rather than shown.
            if (CurrentScreen != ScreenId.PersonalCertOnToken)
            {
                return;
            }

            // Comparing before and after logs the found key only once, on the change from no match
            // to a match.
            var hadMatch = HasMatchingContainer;
            _personalInspect = result;
            RefreshPersonal();

            if (!hadMatch && HasMatchingContainer)
            {
                _log.Ui("На носителе обнаружен ключ, соответствующий выбранному сертификату.");
            }

            // Once a match appears this stops the timer, so polling ends by itself.
            UpdateTokenWatch();
        }
        finally
        {
            _tokenScanRunning = false;
            RescanPersonalCommand.RaiseCanExecuteChanged();
        }
    }

    private void UpdateTokenWatch()
    {
        // All four must hold: token screen, chosen file, no match yet and not busy. With a
        // matching key present, shouldWatch is false and a running timer is stopped.
        var shouldWatch = CurrentScreen == ScreenId.PersonalCertOnToken
            && _personalBytes is not null
            && !HasMatchingContainer
            && !IsBusy;

        if (shouldWatch)
        {
            if (!_tokenWatch.IsEnabled)
            {
                _tokenWatch.Start();
            }
        }
        else if (_tokenWatch.IsEnabled)
        {
            _tokenWatch.Stop();
        }

        // The hint and manual-rescan availability depend on the same inputs, so they are refreshed
        // on every call.
        OnPropertyChanged(nameof(ShowWaitingForToken));
        RescanPersonalCommand.RaiseCanExecuteChanged();
    }

    private void RefreshMincifry()
    {
        // The rows are rebuilt from the preview each time; with no preview the list stays empty
        // and nothing else is notified.
        MincifryItems.Clear();
        if (_mincifryPreview is null)
        {
            return;
        }

        foreach (var item in _mincifryPreview.Items)
        {
            MincifryItems.Add(new MincifryRow(item));
        }

        OnPropertyChanged(nameof(Mincifry));
        OnPropertyChanged(nameof(MincifryAllInstalled));
        // The install command's condition reads AllInstalled, so it is requeried after each
        // refresh.
        InstallMincifryCommand.RaiseCanExecuteChanged();
    }

    private void RefreshSteps()
    {
        Steps.Clear();
        // The three Ministry screens use the three-step list; every other screen uses the
        // four-step list.
        var list = CurrentScreen is ScreenId.MincifryInfo or ScreenId.MincifryInstall or ScreenId.MincifryFinish
            ? MincSteps
            : CrSteps;

        // Maps a screen to the zero-based current step; Home maps to -1, which marks no step done
        // or current.
        var current = CurrentScreen switch
        {
            ScreenId.CbTracks => 0,
            ScreenId.SystemDiag => 0,
            ScreenId.CbRootCert => 1,
            ScreenId.CbRootInstalled => 1,
            ScreenId.PersonalCertNoFile => 2,
            ScreenId.PersonalCertOnToken => 2,
            ScreenId.CbPersonalFinish => 3,
            ScreenId.MincifryInfo => 0,
            ScreenId.MincifryInstall => 1,
            ScreenId.MincifryFinish => 2,
            _ => -1,
        };

        // Steps before the current index are done. For PersonalCertOnToken (index 2) steps 1 and 2
        // are done, step 3 is current and step 4 is pending.
        for (var i = 0; i < list.Length; i++)
        {
            Steps.Add(new StepItem
            {
                Number = i + 1,
                Title = list[i],
                IsDone = i < current,
                IsCurrent = i == current,
            });
        }
    }

    /// <summary>
    /// Every GOST-dependent property is computed from _diagnose, so all of them must be raised
    /// after it changes.
    /// </summary>
    private void NotifyGost()
    {
        OnPropertyChanged(nameof(GostOn));
        OnPropertyChanged(nameof(GostOff));
        OnPropertyChanged(nameof(ShowGostUnknown));
        OnPropertyChanged(nameof(ShowYandexRunningWarning));
        OnPropertyChanged(nameof(ShowGostEnable));
        OnPropertyChanged(nameof(GostTlsHint));
        OnPropertyChanged(nameof(GostUnknownDetail));
        OnPropertyChanged(nameof(GostStatusTitle));
        OnPropertyChanged(nameof(GostStatusDetail));
        OnPropertyChanged(nameof(GostStatusKind));
        OnPropertyChanged(nameof(YandexFinishDetail));
        EnableGostCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Every command's enabled state depends on IsBusy or the screen, so all are requeried on any
    /// change to either.
    /// </summary>
    private void RaiseNav()
    {
        GoHomeCommand.RaiseCanExecuteChanged();
        StartCrCommand.RaiseCanExecuteChanged();
        StartMincifryCommand.RaiseCanExecuteChanged();
        StartDiagnoseCommand.RaiseCanExecuteChanged();
        BackToS1Command.RaiseCanExecuteChanged();
        ContinueFromDiagnoseCommand.RaiseCanExecuteChanged();
        BackToS2Command.RaiseCanExecuteChanged();
        InstallRootCommand.RaiseCanExecuteChanged();
        ContinueToPersonalCommand.RaiseCanExecuteChanged();
        BackFromPersonalCommand.RaiseCanExecuteChanged();
        PickFileCommand.RaiseCanExecuteChanged();
        BackToFileCommand.RaiseCanExecuteChanged();
        ImportPersonalCommand.RaiseCanExecuteChanged();
        RescanPersonalCommand.RaiseCanExecuteChanged();
        EnableGostCommand.RaiseCanExecuteChanged();
        SaveReportCommand.RaiseCanExecuteChanged();
        SaveLogCommand.RaiseCanExecuteChanged();
        CloseCommand.RaiseCanExecuteChanged();
        InstallMincifryCommand.RaiseCanExecuteChanged();
        ContinueMincifryReadyCommand.RaiseCanExecuteChanged();
        BackFromInstallCommand.RaiseCanExecuteChanged();
        BackFromMincInstallCommand.RaiseCanExecuteChanged();

        OnPropertyChanged(nameof(CanLeaveFailedInstall));
        OnPropertyChanged(nameof(BlockWindowClose));
    }

    private void BackFromPersonal()
    {
        // Корневой уже стоял до этого запуска — назад к его просмотру, иначе к итогу установки.
        var s = !string.IsNullOrEmpty(_installNote) || _root?.AlreadyInstalled != true
            ? ScreenId.CbRootInstalled
            : ScreenId.CbRootCert;
        SetScreen(s);
    }
}
