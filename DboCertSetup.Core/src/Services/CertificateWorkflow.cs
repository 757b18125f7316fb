/*
 * Checks and installs the bank root certificate embedded in the application, and masks text before
 * it reaches the log. PreviewBankRoot and InstallBankRootAsync both read the same embedded DER,
 * pass it through the policy parser and the bank-root assertion, and consult the store by SHA-256.
 * Installing also requires user confirmation, a passing diagnostics run and a pin check before the
 * write, then reads the store again to verify the result. Each path logs its start and outcome; on
 * AppException it logs the code with a sanitized message and rethrows.
 */
namespace DboCertSetup.Core.Services;

using System.Text;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;

/// <summary>Сценарий корневого сертификата банка: предпросмотр и установка.</summary>
public sealed class CertificateWorkflow
{
	/// <summary>
	/// The policy turns DER into a view and rejects certificates that must not be installed; both
	/// public methods consult it before the store is touched.
	/// </summary>
	private readonly ICertificatePolicy _policy;
	private readonly ICertificateStoreService _store;
	private readonly ISystemDiagnosticsService _diagnostics;
	private readonly ISessionLog _log;

	public CertificateWorkflow(
		ICertificatePolicy policy,
		ICertificateStoreService store,
		ISystemDiagnosticsService diagnostics,
		ISessionLog log)
	{
		_policy = policy;
		_store = store;
		_diagnostics = diagnostics;
		_log = log;
	}

	/// <summary>Предпросмотр встроенного корня банка: сведения о сертификате и признак, установлен ли он уже.</summary>
	public RootPreview PreviewBankRoot()
	{
		_log.Info("Корневой сертификат банка. Предпросмотр. Начало.");
		try
		{
			var der = EmbeddedCertificates.BankRootDer();
			var view = _policy.ParseAndClassify(der);
			_policy.AssertInstallableBankRoot(view);
			// This only reads the store, so preview needs neither consent nor diagnostics.
			var already = _store.Contains("ROOT", view.Sha256);
			_log.Debug($"Корневой сертификат банка. Предпросмотр. Субъект: {view.Subject}. Действует до: {view.NotAfter}. Уже установлен: {(already ? "да" : "нет")}.");
			_log.Info($"Корневой сертификат банка. Предпросмотр выполнен. SHA-256: {view.Sha256}. Уже установлен: {(already ? "да" : "нет")}.");
			// Store is a fixed display label; it is not read from the store service.
			return new RootPreview { Cert = view, AlreadyInstalled = already, Store = "CurrentUser/Root" };
		}
		catch (AppException ex)
		{
			// Only AppException is logged here, and other exception types leave without an error
			// entry. The bare throw rethrows the same exception, so the caller still sees its
			// code.
			_log.Error($"Корневой сертификат банка. Предпросмотр не выполнен. Код: {ex.Code}. {_log.Sanitize(ex.UserMessage)}");
			throw;
		}
	}

	/// <summary>Установка только после явного подтверждения: сначала диагностика — без КриптоПро CSP хранилища не меняются.</summary>
	public async Task<InstallResult> InstallBankRootAsync(bool confirmed, CancellationToken ct = default)
	{
		_log.Info($"Корневой сертификат банка. Установка. Начало. Подтверждение пользователя: {(confirmed ? "получено" : "не получено")}.");
		try
		{
			// Consent is checked first, so a refusal never runs diagnostics or loads certificate
			// bytes.
			if (!confirmed)
			{
				throw AppException.Coded("NOT_CONFIRMED", "Установка корня возможна только после явного подтверждения.");
			}

			var diag = await _diagnostics.DiagnoseAsync(ct);

			if (!diag.CanChangeStores)
			{
				throw AppException.Coded("PRECHECK_FAILED", "Диагностика не позволяет менять хранилища: нет КриптоПро CSP.");
			}

			var der = EmbeddedCertificates.BankRootDer();

			// The pin check runs on the raw bytes before parsing, so a listed certificate is
			// refused with its own code whatever the policy would say.
			if (CertificatePins.IsForbiddenServer(der))
			{
				throw AppException.Coded("SERVER_CERT_FORBIDDEN_IN_ROOT",
					"Этот сертификат нельзя добавлять в «Доверенные корневые центры сертификации».");
			}

			var view = _policy.ParseAndClassify(der);
			_policy.AssertInstallableBankRoot(view);

			var result = _store.InstallRoot(der, view);
			_log.Debug($"Корневой сертификат банка. Запись в хранилище {result.Store}. Уже присутствовал: {(result.AlreadyPresent ? "да" : "нет")}. Выполняется проверка.");

			// The store is read back after the write; a normal return from InstallRoot is not
			// taken as proof that the certificate is there.
			if (!_store.Verify("root", view.Sha256))
			{
				throw AppException.Coded("ROOT_VERIFY_FAIL", "Сертификат не удалось добавить в «Доверенные корневые центры сертификации». Повторите установку.");
			}

			_log.Info($"Корневой сертификат банка. Установка выполнена. Хранилище: {result.Store}. Уже присутствовал: {(result.AlreadyPresent ? "да" : "нет")}.");
			return result;
		}
		catch (AppException ex)
		{
			_log.Error($"Корневой сертификат банка. Установка не выполнена. Код: {ex.Code}. {_log.Sanitize(ex.UserMessage)}");
			throw;
		}
	}
}

/// <summary>Маскирует чувствительные фрагменты строки перед записью в журнал отладки.</summary>
public static class LogSanitizer
{
	/// <summary>
	/// Caps the sanitized length: a longer string keeps its first 4000 characters plus an ellipsis,
	/// so the result can be 4001 characters long.
	/// </summary>
	private const int MaxLength = 4000;

	/// <summary>Маскирует PEM-тело и имена пользователей, обрезает слишком длинные строки.</summary>
	public static string Sanitize(string input)
	{
		// The replacement is ordinal and case-sensitive, and only the literal header text is
		// rewritten.
		var s = input.Replace("BEGIN CERTIFICATE", "BEGIN ***", StringComparison.Ordinal);
		s = s.Replace("BEGIN PRIVATE KEY", "BEGIN ***", StringComparison.Ordinal);
		s = MaskUsersPath(s);
		return s.Length > MaxLength ? s[..MaxLength] + "…" : s;
	}

	/// <summary>
	/// Copies the text segment by segment and replaces the name after each Users marker. For
	/// example, C:\Users\abc\x becomes C:\Users\*\x: "C:" and the marker are appended, then "*",
	/// and rest continues from "\x".
	/// </summary>
	private static string MaskUsersPath(string s)
	{
		var sb = new StringBuilder(s.Length);

		// Каждое имя пользователя в пути ...\Users\<name>\... заменяется звёздочкой.
		var rest = s;
		while (rest.Length > 0)
		{
			var idx = rest.IndexOf(@"\Users\", StringComparison.Ordinal);
			var idx2 = rest.IndexOf("/Users/", StringComparison.Ordinal);
			int at;
			string marker;

			// When both separators occur, the earlier one is handled first so that the output
			// keeps the input order.
			if (idx >= 0 && (idx2 < 0 || idx <= idx2))
			{
				at = idx;
				marker = @"\Users\";
			}
			else if (idx2 >= 0)
			{
				at = idx2;
				marker = "/Users/";
			}
			else
			{
				sb.Append(rest);
				break;
			}

			sb.Append(rest[..at]);
			sb.Append(marker);
			sb.Append('*');
			var after = rest[(at + marker.Length)..];
			// A name ends at the next backslash, slash, space or double quote. If none follows,
			// the whole remainder counts as the name, is dropped, and the loop ends.
			var end = after.IndexOfAny(['\\', '/', ' ', '"']);
			rest = end < 0 ? string.Empty : after[end..];
		}

		return sb.ToString();
	}
}
