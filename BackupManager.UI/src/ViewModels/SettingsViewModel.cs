/*
 * Backs the settings tab: it reads the service's settings over the IPC connection, copies them
 * into bindable properties, and writes them back as an edited copy when the user saves. Any change
 * to a setting property, or to the nested report-storage model, sets IsDirty. The _loading flag
 * stops that while stored values are copied in, and a dirty draft blocks periodic refresh.
 * Administration works apart from Save: unlocking checks a password with the service, then reloads
 * settings and fetches any pending recovery code, while password change and reset go to the
 * service at once. Each call treats a null or false result as the service being unreachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Infrastructure.Ipc;
using BackupManager.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StreamJsonRpc;

namespace BackupManager.UI.ViewModels;

/// <summary>Вкладка настроек программы и администрирования.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IRefreshable
{
	private readonly BackupManager.UI.Services.ServiceConnection _connection;
	private readonly BackupManager.UI.Services.IDialogService _dialogs;
	/// <summary>
	/// True only inside LoadAsync's try block. OnPropertyChanged and the ReportStorage handler both
	/// check it, so filling properties from stored settings does not mark the draft as edited. The
	/// finally block clears it even if an assignment throws.
	/// </summary>
	private bool _loading;

	/// <summary>Назначение отчётов: на хранилища заданий или на центральное отдельное.</summary>
	public ReportStorageViewModel ReportStorage { get; }

	public SettingsViewModel(
		BackupManager.UI.Services.ServiceConnection connection,
		BackupManager.UI.Services.IDialogService dialogs,
		LicenseViewModel license)
	{
		License = license;
		_connection = connection;
		_dialogs = dialogs;
		ReportStorage = new ReportStorageViewModel(connection, dialogs);
		// Changes inside the nested model do not pass through this class's OnPropertyChanged, so
		// this handler forwards them to IsDirty. PasswordAlreadySaved is excluded because it
		// reports stored state, not an edit.
		ReportStorage.PropertyChanged += (_, e) =>
		{
			if (!_loading && e.PropertyName != "PasswordAlreadySaved") IsDirty = true;
		};
	}

	/// <summary>
	/// Pairs each destination value with its label for a picker. The selected value goes straight
	/// into Reporting.Destination on save.
	/// </summary>
	public IReadOnlyList<EnumOption<ReportDestination>> ReportDestinations { get; } =
	[
		new(ReportDestination.JobStorage, "На хранилище задания"),
		new(ReportDestination.DedicatedStorage, "На отдельное хранилище отчётов"),
	];

	/// <summary>
	/// The first argument of each option is the level name stored in LogMinimumLevel. Save writes
	/// it to the service as-is, with no check against this list.
	/// </summary>
	public IReadOnlyList<LogLevelOption> LogLevels { get; } =
	[
		// Понятные подписи вместо английских уровней — инженер видит, что именно меняет.
		new("Verbose", "Всё подряд — для разбора сложных случаев"),
		new("Debug", "Подробно"),
		new("Information", "Обычный — рекомендуется"),
		new("Warning", "Только предупреждения и ошибки"),
		new("Error", "Только ошибки"),
		new("Fatal", "Только критические сбои"),
	];

	public LicenseViewModel License { get; }

	[ObservableProperty] private bool _reportingEnabled;
	[ObservableProperty] private bool _fallbackToJobStorage = true;
	[ObservableProperty] private bool _allowHubJobManagement;
	/// <summary>
	/// Computed from the feature flag with no backing field, so this class never raises a change
	/// notification for it.
	/// </summary>
	public bool HubJobsVisible => HubJobsFeature.Enabled;
	[ObservableProperty] private string _hubJobsThumbprint = string.Empty;
	/// <summary>
	/// Also notifies UsesDedicatedStorage, which drives both the dedicated-storage fields and the
	/// validation branch in SaveAsync.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(UsesDedicatedStorage))]
	private ReportDestination _reportDestination;
	[ObservableProperty] private string _reportingSummary = string.Empty;

	public bool UsesDedicatedStorage => ReportDestination == ReportDestination.DedicatedStorage;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AdminLocked))]
	private bool _adminUnlocked;
	[ObservableProperty] private string _adminLogin = "admin";
	[ObservableProperty] private string _adminPassword = string.Empty;
	[ObservableProperty] private string _adminStatus = string.Empty;
	[ObservableProperty] private string _newAdminPassword = string.Empty;
	[ObservableProperty] private string _newAdminPasswordRepeat = string.Empty;

	[ObservableProperty] private bool _watchdogEnabled = true;
	/// <summary>
	/// These initial values apply only until the first successful LoadAsync replaces them.
	/// </summary>
	[ObservableProperty] private int _reminderHours = 24;
	[ObservableProperty] private int _watchdogIntervalMinutes = 15;
	[ObservableProperty] private int _tickIntervalSeconds = 30;
	[ObservableProperty] private bool _backgroundPriority = true;

	/// <summary>Умолчания диалога восстановления.</summary>
	[ObservableProperty] private bool _restoreVerifyArchive = true;
	[ObservableProperty] private bool _restoreOverwrite;
	[ObservableProperty] private bool _restorePreserveTimestamps = true;

	[ObservableProperty] private string _logMinimumLevel = "Information";
	[ObservableProperty] private int _logRetainedDays = 30;
	[ObservableProperty] private int _logMaxTotalSizeMegabytes = 256;

	[ObservableProperty] private string _statusText = string.Empty;
	[ObservableProperty] private bool _isDirty;

	[ObservableProperty] private bool _resetOpen;
	[ObservableProperty] private bool _passwordChangeOpen;
	[ObservableProperty] private string _resetLogin = "admin";
	[ObservableProperty] private string _resetPassword = string.Empty;
	[ObservableProperty] private string _resetPasswordRepeat = string.Empty;
	[ObservableProperty] private string _resetCode = string.Empty;
	[ObservableProperty] private string _resetStatus = string.Empty;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasRecoveryCode))]
	private string? _recoveryCode;

	/// <summary>Инверсия замка — для привязки видимости.</summary>
	public bool AdminLocked => !AdminUnlocked;

	public async Task RefreshAsync()
	{
		// Несохранённые правки не затираются периодическим обновлением.
		// Полное обновление — кнопкой, когда черновик неважен.
		if (IsDirty) return;
		await LoadAsync();
	}

	/// <summary>
	/// The last settings snapshot read from or written to the service. SaveAsync re-reads it just
	/// before building the update, so sections this tab does not edit, such as Administration, come
	/// from the service's latest copy.
	/// </summary>
	private AppSettings _current = AppSettings.Default;
	/// <summary>Поля, изменение которых не помечает настройки как изменённые: это статус и
	/// состояние экрана, а не настройка.
	/// Пароль администратора уходит службе сразу, а не по кнопке «Сохранить», и никогда
	/// не возвращается клиенту.</summary>
	private static readonly HashSet<string> NotSettingProperties = new()
	{
		nameof(IsDirty), nameof(StatusText),
		nameof(AdminUnlocked), nameof(AdminLocked), nameof(AdminLogin), nameof(AdminPassword),
		nameof(AdminStatus), nameof(NewAdminPassword), nameof(NewAdminPasswordRepeat),
		nameof(PasswordChangeOpen), nameof(ResetOpen), nameof(ResetLogin), nameof(ResetPassword),
		nameof(ResetPasswordRepeat), nameof(ResetCode), nameof(ResetStatus),
		nameof(RecoveryCode), nameof(HasRecoveryCode),
	};

	[RelayCommand]
	private async Task LoadAsync()
	{
		// On failure only the status text changes. All fields, the draft and IsDirty stay as they
		// were.
		var settings = await _connection.TryInvokeAsync(static (client, token) => client.GetSettingsAsync(token));
		if (settings is null)
		{
			StatusText = "Служба недоступна, настройки не прочитаны.";
			return;
		}

		_loading = true;
		try
		{
			_current = settings;
			ReportingEnabled = settings.Reporting.Enabled;
			FallbackToJobStorage = settings.Reporting.FallbackToJobStorage;
			AllowHubJobManagement = settings.Reporting.AllowHubJobManagement;
			// Shown in display form. SaveAsync writes back the trimmed text, or null when the box
			// is blank.
			HubJobsThumbprint = CertificateThumbprint.ForDisplay(settings.Reporting.HubJobsThumbprint);
			ReportDestination = settings.Reporting.Destination;
			// Any property changes this raises inside ReportStorage reach the handler above while
			// _loading is still true, so they do not dirty the draft.
			ReportStorage.Load(settings.Reporting.DedicatedStorage);
			ReportingSummary = BuildReportingSummary(settings.Reporting);
			WatchdogEnabled = settings.Notifications.WatchdogEnabled;
			// The casts truncate, so a stored interval of 90 minutes shows as 1 reminder hour;
			// saving it unchanged keeps the stored 90 minutes.
			ReminderHours = (int)settings.Notifications.ReminderInterval.TotalHours;
			WatchdogIntervalMinutes = (int)settings.Scheduler.WatchdogInterval.TotalMinutes;
			TickIntervalSeconds = (int)settings.Scheduler.TickInterval.TotalSeconds;
			BackgroundPriority = settings.Performance.BackgroundPriority;
			RestoreVerifyArchive = settings.RestoreDefaults.VerifyArchive;
			RestoreOverwrite = settings.RestoreDefaults.Overwrite;
			RestorePreserveTimestamps = settings.RestoreDefaults.PreserveTimestamps;
			LogMinimumLevel = settings.Logging.MinimumLevel;
			LogRetainedDays = settings.Logging.RetainedDays;
			LogMaxTotalSizeMegabytes = settings.Logging.MaxTotalSizeMegabytes;
			// Cleared explicitly because the draft now matches the service copy.
			IsDirty = false;
			StatusText = string.Empty;
		}
		finally
		{
			_loading = false;
		}

		// Runs only after settings were read, and after _loading is cleared.
		await License.RefreshAsync();
	}

	/// <summary>
	/// Every generated property setter passes through here. For example, changing LogRetainedDays
	/// is not in NotSettingProperties, so IsDirty becomes true. Setting IsDirty re-enters this
	/// method, but the set filters it out, which stops the recursion.
	/// </summary>
	protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		if (_loading) return;
		// Только собственные свойства окна — не статус, не состояние экрана.
		if (e.PropertyName is null || NotSettingProperties.Contains(e.PropertyName)) return;
		IsDirty = true;
	}

	/// <summary>
	/// There are three outcomes. Disabled reporting gives the "not sent" text. JobStorage gives "to
	/// job storages" even when a dedicated storage is configured. DedicatedStorage names the host,
	/// with Hub storage worded as sent directly to the hub.
	/// </summary>
	private static string BuildReportingSummary(ReportingSettings reporting)
	{
		if (!reporting.Enabled)
		{
			return "Отчёты в центр не отправляются.";
		}

		var storage = reporting.Destination == ReportDestination.DedicatedStorage
			? reporting.DedicatedStorage
			: null;
		var where = storage is not null
			? storage.Kind == StorageKind.Hub ? $"прямо в центр {storage.Host}" : $"на {storage.Host}"
			: "на хранилища заданий";
		return $"Отчёты отправляются {where}.";
	}

	[RelayCommand]
	private async Task SaveAsync()
	{
		// Without admin rights the save stops quietly; EnsureAdminAsync is left to tell the user.
		if (!await _connection.EnsureAdminAsync()) return;
		// Хранилище отчётов проверяется до сохранения и уходит службе вместе с прочими
		// настройками.
		StorageTarget? reportStorage = null;
		// The dedicated storage is prepared before anything is written. A null result aborts the
		// save, so the service never receives a half-checked storage.
		if (UsesDedicatedStorage)
		{
			reportStorage = await ReportStorage.TryPrepareAsync("Хранилище отчётов");
			if (reportStorage is null) return;
		}

		// A fresh read, so that edits made elsewhere since the last load are not overwritten in
		// sections this tab does not touch.
		var current = await _connection.TryInvokeAsync(static (client, token) => client.GetSettingsAsync(token));
		if (current is null)
		{
			_dialogs.ShowError("Не удалось сохранить настройки: служба недоступна.", "MilaNor");
			return;
		}
		_current = current;

		// The with-expressions copy each record and replace only the listed fields. An edited
		// reminder is floored at 1 hour, so 0 becomes 1 h. The watchdog interval is at least 1
		// minute. The tick is clamped to 5–3600 seconds: 2 becomes 5 s and 7200 becomes 3600 s.
		// Log days are at least 1 and size at least 0. Clamped values are not copied back into the
		// properties, so the screen keeps showing the typed number until the next load.
		var updated = _current with
		{
			Notifications = _current.Notifications with
			{
				WatchdogEnabled = WatchdogEnabled,
				ReminderInterval = ReminderHours == (int)_current.Notifications.ReminderInterval.TotalHours
					? _current.Notifications.ReminderInterval
					: TimeSpan.FromHours(System.Math.Max(1, ReminderHours)),
			},
			Reporting = _current.Reporting with
			{
				Enabled = ReportingEnabled,
				FallbackToJobStorage = FallbackToJobStorage,
				AllowHubJobManagement = AllowHubJobManagement,
				HubJobsThumbprint = string.IsNullOrWhiteSpace(HubJobsThumbprint) ? null : HubJobsThumbprint.Trim(),
				Destination = ReportDestination,
				DedicatedStorage = reportStorage ?? _current.Reporting.DedicatedStorage,
			},
			Scheduler = _current.Scheduler with
			{
				WatchdogInterval = TimeSpan.FromMinutes(System.Math.Max(1, WatchdogIntervalMinutes)),
				TickInterval = TimeSpan.FromSeconds(System.Math.Clamp(TickIntervalSeconds, 5, 3600)),
			},
			Performance = _current.Performance with
			{
				BackgroundPriority = BackgroundPriority,
			},
			RestoreDefaults = _current.RestoreDefaults with
			{
				VerifyArchive = RestoreVerifyArchive,
				Overwrite = RestoreOverwrite,
				PreserveTimestamps = RestorePreserveTimestamps,
			},
			Logging = _current.Logging with
			{
				MinimumLevel = LogMinimumLevel,
				RetainedDays = System.Math.Max(1, LogRetainedDays),
				MaxTotalSizeMegabytes = System.Math.Max(0, LogMaxTotalSizeMegabytes),
			},
		};

		// A false result leaves IsDirty set, so the draft survives for another attempt.
		if (!await _connection.TryInvokeAsync((client, token) => client.SaveSettingsAsync(updated, token)))
		{
			_dialogs.ShowError("Не удалось сохранить настройки: служба недоступна.", "MilaNor");
			return;
		}

		// The draft is marked clean only after the service accepted it.
		_current = updated;
		IsDirty = false;
		StatusText = "Настройки сохранены.";
	}

	[RelayCommand]
	private async Task UnlockAdminAsync()
	{
		if (string.IsNullOrWhiteSpace(AdminPassword))
		{
			AdminStatus = "Введите пароль.";
			return;
		}

		// A three-state result: null means the service could not be reached, false means the
		// credentials were rejected, and true means unlocked.
		bool? accepted = await _connection.TryInvokeAsync<bool?>(async (client, token) =>
			await client.VerifyAdminPasswordAsync(AdminLogin.Trim(), AdminPassword, token));
		if (accepted is null)
		{
			AdminStatus = "Служба недоступна, проверить пароль не удалось.";
			return;
		}
		if (accepted == false)
		{
			AdminStatus = "Имя или пароль не подошли.";
			// The rejected password is cleared, but the login is kept for another try.
			AdminPassword = string.Empty;
			return;
		}

		AdminUnlocked = true;
		AdminPassword = string.Empty;
		// LoadAsync does not check IsDirty, so any unsaved edits are replaced by the service's
		// values on unlock.
		await LoadAsync();
		await ShowPendingRecoveryCodeAsync();
		// This reads _current. If the reload above failed, it judges the earlier snapshot.
		AdminStatus = BackupManager.Core.Security.AdminPassword.IsInitialPassword(_current.Administration)
			? "Пароль администратора программы не задан: заводской не действует — задайте свой."
			: string.Empty;
	}

	[RelayCommand]
	private async Task LockAdminAsync()
	{
		// Local state is cleared before the service call, so the tab locks even if ending the
		// session fails. That call's result is ignored.
		AdminUnlocked = false;
		PasswordChangeOpen = false;
		AdminPassword = string.Empty;
		NewAdminPassword = string.Empty;
		NewAdminPasswordRepeat = string.Empty;
		AdminStatus = string.Empty;
		await _connection.TryInvokeAsync(static (client, token) => client.EndAdminSessionAsync(token));
	}

	[RelayCommand]
	private void TogglePasswordChange() => PasswordChangeOpen = !PasswordChangeOpen;

	/// <summary>Есть код восстановления — для подсказки и видимости действий.</summary>
	public bool HasRecoveryCode => !string.IsNullOrEmpty(RecoveryCode);

	[RelayCommand]
	private void ToggleReset()
	{
		ResetOpen = !ResetOpen;
		ResetStatus = string.Empty;
	}

	[RelayCommand]
	private async Task ResetAdminPasswordAsync()
	{
		// Length is checked after trimming, but the repeat is compared untrimmed and ordinally.
		// For example, "password1 " against "password1" is reported as a mismatch, while the
		// trimmed value is what gets sent.
		if (ResetPassword.Trim().Length < 8)
		{
			ResetStatus = "Новый пароль должен быть не короче 8 знаков.";
			return;
		}
		if (!string.Equals(ResetPassword, ResetPasswordRepeat, System.StringComparison.Ordinal))
		{
			ResetStatus = "Новый пароль и его повтор не совпадают.";
			return;
		}

		var code = ResetCode.Trim();
		// A code starting with "RP1.", in any case, is sent as ResetKey and anything else as
		// RecoveryCode. Exactly one of the two is set.
		var isResetKey = code.StartsWith("RP1.", System.StringComparison.OrdinalIgnoreCase);
		var request = new PasswordResetRequest
		{
			Login = ResetLogin.Trim(),
			NewPassword = ResetPassword.Trim(),
			RecoveryCode = isResetKey ? null : code,
			ResetKey = isResetKey ? code : null,
		};
		var result = await _connection.TryInvokeAsync((client, token) =>
			client.ResetAdminPasswordAsync(request, token));

		if (result is null)
		{
			ResetStatus = "Служба недоступна, пароль не сброшен.";
			return;
		}

		// The service's message is shown whether or not the reset succeeded.
		ResetStatus = result.Message;
		if (result.Succeeded)
		{
			ResetPassword = string.Empty;
			ResetPasswordRepeat = string.Empty;
			ResetCode = string.Empty;
			ResetOpen = false;
			AdminLogin = ResetLogin.Trim();
			AdminUnlocked = true; // сброс равен входу — вкладка показывает настройки
			// Whatever code the result carries replaces the displayed one. A null result hides the
			// recovery panel through HasRecoveryCode.
			RecoveryCode = result.RecoveryCode;
			AdminStatus = result.Message;
			await LoadAsync();
		}
	}

	/// <summary>
	/// Overwrites RecoveryCode only with a non-empty value, so a code already on screen is not
	/// cleared when the service has nothing pending or cannot be reached.
	/// </summary>
	private async Task ShowPendingRecoveryCodeAsync()
	{
		var code = await _connection.TryInvokeAsync(static (client, token) => client.TakeRecoveryCodeAsync(token));
		if (!string.IsNullOrEmpty(code)) RecoveryCode = code;
	}

	[RelayCommand]
	private async Task RenewRecoveryCodeAsync()
	{
		if (!_dialogs.Confirm(
			"Выпустить новый код восстановления? Прежний код перестанет действовать.",
			"Код восстановления")) return;
		// A null result, including when the service is unreachable, clears the displayed code.
		RecoveryCode = await _connection.TryInvokeAsync(static (client, token) => client.RenewRecoveryCodeAsync(token));
	}

	[RelayCommand]
	private void CopyRecoveryCode()
	{
		var code = RecoveryCode;
		if (code is null) return;
		_dialogs.CopyToClipboard(code);
		AdminStatus = "Код восстановления скопирован. Сохраните его там, где его не потеряют, — окно покажет его только сейчас.";
	}

	[RelayCommand]
	private void HideRecoveryCode() => RecoveryCode = null;

	[RelayCommand]
	private async Task ChangeAdminPasswordAsync()
	{
		if (string.IsNullOrWhiteSpace(AdminPassword))
		{
			AdminStatus = "Введите текущий пароль.";
			return;
		}
		if (NewAdminPassword.Trim().Length < 8)
		{
			AdminStatus = "Новый пароль должен быть не короче восьми знаков.";
			return;
		}
		if (!string.Equals(NewAdminPassword, NewAdminPasswordRepeat, System.StringComparison.Ordinal))
		{
			AdminStatus = "Новый пароль и его повтор не совпадают.";
			return;
		}

		// Errors thrown by the service method come back through StreamJsonRpc as
		// RemoteInvocationException. Their message is shown as the status instead of letting the
		// command fail.
		try
		{
			var ok = await _connection.TryInvokeAsync<bool?>(async (client, token) =>
				await client.ChangeAdminPasswordAsync(AdminLogin.Trim(), AdminPassword, NewAdminPassword.Trim(), token));
			if (ok is null)
			{
				AdminStatus = "Служба недоступна, пароль не изменён.";
				return;
			}
			if (ok == false)
			{
				AdminStatus = "Текущий пароль указан неверно.";
				return;
			}

			// The fields are cleared only after the service confirms the change, so a failed
			// attempt keeps the typed values.
			AdminPassword = string.Empty;
			NewAdminPassword = string.Empty;
			NewAdminPasswordRepeat = string.Empty;
			AdminStatus = "Пароль изменён.";
		}
		catch (RemoteInvocationException ex)
		{
			AdminStatus = ex.Message;
		}
	}
}
