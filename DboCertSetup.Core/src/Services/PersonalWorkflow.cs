/*
 * Validates a personal certificate supplied as PEM or DER bytes and imports it into a chosen
 * CryptoPro container. Inspect converts the input to DER, parses it, applies the personal-import
 * policy, then lists containers and counts those whose public key matches. ImportAsync repeats the
 * conversion and policy checks after consent and diagnostics, then hands the DER to the CryptoPro
 * service. Neither method keeps state between calls, so import does not depend on an earlier
 * Inspect.
 */
namespace DboCertSetup.Core.Services;

using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;

/// <summary>Сценарий проверки и импорта личного сертификата ДБО.</summary>
public sealed class PersonalWorkflow
{
	private readonly ICertificatePolicy _policy;
	private readonly ICryptoProService _cryptoPro;
	private readonly ISystemDiagnosticsService _diagnostics;
	private readonly ISessionLog _log;

	/// <summary>Создаёт сценарий личного сертификата.</summary>
	public PersonalWorkflow(ICertificatePolicy policy, ICryptoProService cryptoPro, ISystemDiagnosticsService diagnostics, ISessionLog log)
	{
		_policy = policy;
		_cryptoPro = cryptoPro;
		_diagnostics = diagnostics;
		_log = log;
	}

	/// <summary>PEM→DER, разбор, проверка пригодности, отбор контейнеров. В журнал: SHA-256, класс, срок, счётчики совпадений.</summary>
	/// <param name="quiet">True — разбор без записей в журнал об успешной проверке.</param>
	public PersonalInspect Inspect(ReadOnlyMemory<byte> pemOrDer, bool quiet = false)
	{
		// Quiet mode suppresses only the start and success entries; failures are still logged in
		// the catch.
		if (!quiet)
		{
			_log.Info("Личный сертификат. Проверка файла. Начало.");
		}

		try
		{
			var der = PemConverter.ToDer(pemOrDer.Span);
			var view = _policy.ParseAndClassify(der);
			_policy.AssertImportablePersonal(view);

			IReadOnlyList<ContainerInfo> containers;
			// An AppException from listing is not fatal: inspection succeeds with an empty list
			// and zero matches. Other exception types still propagate.
			try
			{
				containers = _cryptoPro.ListContainers(der);
			}
			catch (AppException)
			{
				containers = Array.Empty<ContainerInfo>();
			}

			var matches = containers.Count(c => c.MatchesPublicKey);

			if (!quiet)
			{
				_log.Info($"Личный сертификат. Проверка файла выполнена. SHA-256: {view.Sha256}. Класс: {view.Class}. Срок действия: {(view.ValidNow ? "действует" : "не действует")}. Контейнеров: {containers.Count}. Совпадений открытого ключа: {matches}.");
				// At most 20 containers go to the debug log, but the result still carries all of
				// them.
				foreach (var c in containers.Take(20))
				{
					_log.Debug($"Личный сертификат. Контейнер: {c.Label}. Соответствие открытому ключу: {(c.MatchesPublicKey ? "да" : "нет")}.");
				}
			}

			return new PersonalInspect { Cert = view, Containers = containers };
		}
		catch (AppException ex)
		{
			_log.Error($"Личный сертификат. Проверка файла не выполнена. Код: {ex.Code}. {_log.Sanitize(ex.UserMessage)}");
			throw;
		}
	}

	/// <summary>Импорт в выбранный контейнер после подтверждения и диагностики.</summary>
	public async Task<InstallResult> ImportAsync(ReadOnlyMemory<byte> pemOrDer, string containerId, bool confirmed, CancellationToken ct = default)
	{
		// The container id reaches the log only through ContainerDedup.MaskContainerId.
		_log.Info($"Личный сертификат. Импорт. Начало. Подтверждение пользователя: {(confirmed ? "получено" : "не получено")}. Контейнер: {ContainerDedup.MaskContainerId(containerId)}.");
		try
		{
			if (!confirmed)
			{
				throw AppException.Coded("NOT_CONFIRMED", "Импорт личного сертификата требует подтверждения.");
			}

			var diag = await _diagnostics.DiagnoseAsync(ct);
			if (!diag.CanChangeStores)
			{
				throw AppException.Coded("PRECHECK_FAILED", "Нет КриптоПро CSP — импорт остановлен.");
			}

			// The bytes are converted and checked again here because the caller passes raw input,
			// not an Inspect result.
			var der = PemConverter.ToDer(pemOrDer.Span);

			var view = _policy.ParseAndClassify(der);
			_policy.AssertImportablePersonal(view);

			var result = _cryptoPro.ImportPersonal(der, containerId);
			_log.Info($"Личный сертификат. Импорт выполнен. Хранилище: {result.Store}. Уже присутствовал: {(result.AlreadyPresent ? "да" : "нет")}.");
			return result;
		}
		catch (AppException ex)
		{
			_log.Error($"Личный сертификат. Импорт не выполнен. Код: {ex.Code}. {_log.Sanitize(ex.UserMessage)}");
			throw;
		}
	}
}
