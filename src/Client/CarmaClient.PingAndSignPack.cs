/*
 * A connectivity check plus two further service calls. PingAsync sends mode_testconn under its own
 * timeout and reports the outcome as a success flag and a message instead of throwing.
 * GetCertInfosAsync sends certificate bytes and parses each certInfos entry. SignAsync fills an
 * attrib object on a mode_sign_pack request and returns the service output as a stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Briraria.Carma.Cryptography.Client.Converters;

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Экземпляр запроса к CARMA, инициализируется 1 раз
	/// </summary>
	public partial class CarmaClient : CarmaClientBase
	{
		// =====================================================================
		// === Проверка доступности (Ping)
		// =====================================================================
		public async Task<(bool success, string message)> PingAsync(bool checkVersion = false, CancellationToken token = default)
		{
			dynamic request = GetRequestObj(caMode.mode_testconn, false);

			try
			{
				// This timeout source governs only the test request. The caller's token is not
				// linked to it and reaches only the version check.
				using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(PingRequestTimeoutMs));
				object? response = await RequestJsonAsync(request, cts.Token);

				if (response == null)
				{
					return (false, "Сервис CARMA не доступен");
				}

				if (checkVersion)
				{
					await this.CheckVersionAsync(token);
				}

				return (true, "Сервис CARMA доступен и готов принимать запросы");


			}
			catch (OperationCanceledException)
			{
				// Any OperationCanceledException lands here, including one from CheckVersionAsync
				// on the caller's token, and it is reported as a timeout.
				return (false, $"Ошибка Ping: превышено время ожидания ({PingRequestTimeoutMs} мс)");

			}
			catch (Exception ex)
			{
				// Every other exception becomes a failed result that carries its message.
				return (false, ex.Message);
			}
		}
		// =====================================================================
		// === Получение сертификата
		// =====================================================================
		public async Task<CertInfo[]> GetCertInfosAsync(byte[] cert, CancellationToken token = default)
		{
			dynamic request = GetRequestObj(caMode.mode_setcert2, false);
			var json = await RequestJsonBinAsync(request, cert, token).ConfigureAwait(false);

			var certInfos = json.GetProperty("certInfos");
			object[] items = JsonSerializer.Deserialize<object[]>(certInfos.GetRawText());
			return items
				.Select(p => CertInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JsonElement)p)))
				.ToArray();
		}



		/// <summary>
		/// Подпись контента (перегрузка по строке uri)
		/// </summary>
		public async Task<Stream> SignAsync(CertInclude certInclude, bool isAttached, byte[] signature, string? cert, string comment, string uri, Stream data, CancellationToken token = default)
		{
			dynamic request = GetRequestObj(caMode.mode_sign_pack);

			request.attrib = new System.Dynamic.ExpandoObject();
			if (certInclude != CertInclude.No)
			{
				// The mapping is endUser to 2, FullChain to 1 and any other value to 0;
				// CertInclude.No leaves include_chain unset.
				request.attrib.include_chain = certInclude switch
				{
					CertInclude.endUser => 2,
					CertInclude.FullChain => 1,
					_ => 0
				};
				//0 -нет.
			}

			// signature must not be null, because Convert.ToBase64String throws
			// ArgumentNullException for null.
			request.attrib.signature = Convert.ToBase64String(signature);
			request.attrib.signature_type = isAttached ? "attached" : "detached";

			if (!string.IsNullOrEmpty(comment)) { request.comment = comment; }

			if (cert != null) { request.attrib.subject_cert = cert; }

			// uri is always set, even when null, whereas comment is sent only when non-empty and
			// subject_cert only when cert is non-null.
			request.uri = uri;
			return await RequestJsonStreamOutputStreamAsync(request, data, token).ConfigureAwait(false);

		}
	}
}
