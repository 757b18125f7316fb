/*
 * Previews and installs three pinned Mincifry certificates: a root placed in the ROOT store and
 * two subordinate CAs placed in CA. Specs supplies a fixed list of entries, each with its store,
 * pinned SHA-256 and a function that returns its DER. Install walks that list, asserts each
 * certificate as a root or a subordinate, and writes it. It then calls BuildPreview, which parses
 * and checks every entry again, compares each hash with its pin, and asks the store where each
 * certificate is found. Preview is BuildPreview wrapped in logging.
 */
namespace DboCertSetup.Core.Services;

using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;

/// <summary>Сертификаты Минцифры: корень в «Доверенные корневые», подчинённые УЦ в «Промежуточные».</summary>
public sealed class MincifryWorkflow
{
	private readonly ICertificatePolicy _policy;
	private readonly ICertificateStoreService _store;
	private readonly ISessionLog _log;

	public MincifryWorkflow(ICertificatePolicy policy, ICertificateStoreService store, ISessionLog log)
	{
		_policy = policy;
		_store = store;
		_log = log;
	}

	/// <summary>Предпросмотр всех записей Минцифры с признаком уже выполненной установки.</summary>
	public MincifryPreview Preview()
	{
		_log.Info("Сертификаты Минцифры. Предпросмотр. Начало.");
		try
		{
			var preview = BuildPreview();
			_log.Info($"Сертификаты Минцифры. Предпросмотр выполнен. Всего: {preview.Items.Count}. Уже установлены: {preview.Items.Count(i => i.AlreadyInstalled)}.");
			return preview;
		}
		catch (AppException ex)
		{
			_log.Error($"Сертификаты Минцифры. Предпросмотр не выполнен. Код: {ex.Code}. {_log.Sanitize(ex.UserMessage)}");
			throw;
		}
	}

	/// <summary>Устанавливает записи Минцифры в их хранилища после явного подтверждения.</summary>
	public MincifryPreview Install(bool confirmed)
	{
		_log.Info($"Сертификаты Минцифры. Установка. Начало. Подтверждение пользователя: {(confirmed ? "получено" : "не получено")}.");
		try
		{
			if (!confirmed)
			{
				throw AppException.Coded("NOT_CONFIRMED", "Установка сертификатов Минцифры возможна только после явного подтверждения.");
			}

			// Entries are written one at a time. If a later entry fails its assertion or its
			// write, the earlier ones stay in their stores and the error is logged and rethrown.
			foreach (var spec in Specs())
			{
				var der = spec.Der();
				var view = _policy.ParseAndClassify(der);

				if (spec.Root)
				{
					_policy.AssertMincifryRoot(view);
				}
				else
				{
					// Subordinate entries are checked against their pinned hash, while the root
					// entry passes no pin to the policy.
					_policy.AssertMincifrySub(view, spec.Sha256);
				}

				// The hash passed to the store comes from the parsed view, not from the spec.
				_store.InstallEncoded(spec.Store, der, view.Sha256);
			}

			// The returned status comes from a fresh store lookup rather than from the loop above.
			var preview = BuildPreview();
			_log.Info($"Сертификаты Минцифры. Установка выполнена. Уже установлены: {preview.Items.Count(i => i.AlreadyInstalled)}.");
			return preview;
		}
		catch (AppException ex)
		{
			_log.Error($"Сертификаты Минцифры. Установка не выполнена. Код: {ex.Code}. {_log.Sanitize(ex.UserMessage)}");
			throw;
		}
	}

	private MincifryPreview BuildPreview()
	{
		var items = new List<MincifryCertPreview>();

		foreach (var spec in Specs())
		{
			var der = spec.Der();
			var view = _policy.ParseAndClassify(der);

			if (spec.Root)
			{
				_policy.AssertMincifryRoot(view);
			}
			else
			{
				_policy.AssertMincifrySub(view, spec.Sha256);
			}

			// Any entry whose DER hashes differently from its pin aborts the whole preview, so no
			// partial list is returned.
			if (view.Sha256 != spec.Sha256)
			{
				throw AppException.Coded("MINCIFRY_PIN_MISMATCH", "Отпечаток комплекта Минцифры не совпал с закреплённым в приложении.");
			}

			// A null location means the certificate was not found; any non-null value marks the
			// item as installed.
			var location = _store.FindTrustLocation(spec.Store, view.Sha256);
			items.Add(new MincifryCertPreview
			{
				Id = spec.Id,
				Title = spec.Title,
				Store = spec.Store,
				StoreLabel = spec.StoreLabel,
				Cert = view,
				AlreadyInstalled = location is not null,
				PresentIn = PresentInCaption(location),
			});
			_log.Debug($"Сертификаты Минцифры. «{spec.Title}». SHA-256: {view.Sha256}. Хранилище: {spec.Store}. Расположение: {location ?? "не обнаружен"}.");
		}

		return new MincifryPreview { Items = items };
	}

	/// <summary>
	/// For example, "LocalMachine/Root" (in any letter case) gives the machine caption,
	/// "CurrentUser/CA" or any other non-null value gives the current-user caption, and null stays
	/// null.
	/// </summary>
	private static string? PresentInCaption(string? location) => location switch
	{
		null => null,
		var l when l.StartsWith("LocalMachine/", StringComparison.OrdinalIgnoreCase) => "на компьютере",
		_ => "у текущего пользователя",
	};

	/// <summary>
	/// Fresh records are yielded in root-first order on each enumeration. Der is a delegate, so the
	/// bytes are loaded only when an entry is processed.
	/// </summary>
	private static IEnumerable<MincifrySpec> Specs()
	{
		yield return new MincifrySpec(
			"root",
			"Russian Trusted Root CA",
			"ROOT",
			"Доверенные корневые центры сертификации",
			CertificatePins.MincifryRootSha256,
			Root: true,
			Der: EmbeddedCertificates.MincifryRootDer);

		yield return new MincifrySpec(
			"sub",
			"Russian Trusted Sub CA",
			"CA",
			"Промежуточные центры сертификации",
			CertificatePins.MincifrySubSha256,
			Root: false,
			Der: EmbeddedCertificates.MincifrySubDer);

		yield return new MincifrySpec(
			"sub2024",
			"Russian Trusted Sub CA 2024",
			"CA",
			"Промежуточные центры сертификации",
			CertificatePins.MincifrySub2024Sha256,
			Root: false,
			Der: EmbeddedCertificates.MincifrySub2024Der);
	}

	/// <summary>Закреплённая запись комплекта Минцифры: хранилище, отпечаток и источник DER.</summary>
	private sealed record MincifrySpec(string Id, string Title, string Store, string StoreLabel, string Sha256, bool Root, Func<byte[]> Der);
}
