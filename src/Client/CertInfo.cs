using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

using Briraria.Carma.Cryptography.Client.Converters;
using Briraria.Carma.Cryptography.Client.Extensions;
using Briraria.Carma.Cryptography.Client.Helpers;

#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация о сертификате
	/// </summary>
	public class CertInfo
	{
		/// <summary>
		/// Идентификатор сертификата
		/// </summary>
		public string CertId { get; set; }

		/// <summary>
		/// Тип
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Установлен приватный ключ
		/// </summary>
		public bool HasPrivateKey { get; set; }

		/// <summary>
		/// Статус валидности
		/// </summary>
		[AltName("ValidityNumber")]
		public X509ChainStatusFlags ValidityStatus { get; set; }

		/// <summary>
		/// Описание валидности
		/// </summary>
		public string Validity { get; set; }

		/// <summary>
		/// Версия сертификата
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// Серийный номер сертификата
		/// </summary>
		public string Serial { get; set; }

		/// <summary>
		/// Алгоритм создания подписи
		/// </summary>
		public Oid SignatureAlg { get; set; }

		/// <summary>
		/// Список алгоритмов хеширования
		/// </summary>
		public Oid[] HashAlgs { get; set; } = Array.Empty<System.Security.Cryptography.Oid>();

		/// <summary>
		/// Публичный ключ
		/// </summary>
		[JsonConverter(typeof(PublicKeyConverter))]
		public PublicKey PublicKey { get; set; }

		/// <summary>
		/// Назначение ключа
		/// </summary>
		public long KeyUsage { get; set; }

		/// <summary>
		/// Массив назначений ключа
		/// </summary>
		[AltName("KeyUsageStr")]
		public string[] KeyUsageArray { get; set; } = Array.Empty<string>();

		/// <summary>
		/// Издатель сертификата
		/// </summary>
		public string Issuer { get; set; }

		/// <summary>
		/// Список расширений
		/// </summary>
		public CertExtension[] Extensions { get; set; } = Array.Empty<CertExtension>();

		/// <summary>
		/// Описание в формате X500 OID[2.5.4.X]
		/// </summary>
		public Dictionary<string, string> OIDIssuer { get; set; } = new Dictionary<string, string>();
		/// <summary>
		/// Описание в формате OID[2.5.4.X]
		/// </summary>
		public Dictionary<string, string> OIDDescription { get; set; } = new Dictionary<string, string>();
		/// <summary>
		/// Теги субъекта
		/// </summary>
		public Dictionary<string, string> SubjectTags { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Теги издателя
		/// </summary>
		public Dictionary<string, string> IssuerTags { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Теги OID[2.5.4.X]
		/// </summary>
		[AltName("Description")]
		public string Subject { get; set; }

		/// <summary>
		/// Теги X500
		/// </summary>
		[AltName("X500Description")]
		public string X500Subject { get; set; }

		/// <summary>
		/// Издатель сертификат
		/// </summary>
		public string X500NameIssuer { get; set; }

		/// <summary>
		/// Дата начала действия сертификата
		/// </summary>
		public DateTime ValidFrom { get; set; }

		/// <summary>
		/// Дата начала действия сертификата. UTC
		/// </summary>
		public DateTime ValidFromUTC { get; set; }

		/// <summary>
		/// Дата окончания действия сертификата
		/// </summary>
		public DateTime ValidTo { get; set; }

		/// <summary>
		/// Дата окончания действия сертификата. UTC
		/// </summary>
		public DateTime ValidToUTC { get; set; }

		/// <summary>
		/// Cертификат издателя
		/// </summary>
		public CertInfo IssuerCert { get; set; }

		/// <summary>
		/// Необработанные данные сертификата
		/// </summary>
		public byte[] RawData { get; set; }

		/// <summary>
		/// IssuerUniqueId
		/// </summary>
		public string IssuerUniqueId { get; set; }

		/// <summary>
		/// SubjectUniqueId
		/// </summary>
		public string SubjectUniqueId { get; set; }

		/// <summary>
		/// Истек
		/// </summary>
		public bool Expired
		{
			get
			{
				if ((ValidityStatus & X509ChainStatusFlags.NotTimeValid) == X509ChainStatusFlags.NotTimeValid)
				{
					return true;
				}

				return ValidFromUTC > DateTime.UtcNow || ValidToUTC < DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Словарь, полученный при десерелизации
		/// Использовался для кэширования в локальной БД
		/// </summary>
		public Dictionary<string, object> SourceDictionary { get; set; }

		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="CertInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		public static CertInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			if (dictionary == null)
			{
				return null;
			}
			if (dictionary.ContainsKey("Error") && dictionary["Error"].ToString() == "NEED")
			{
				return null;
			}
			CertInfo certInfo = SerializableHelper.ParseDictionary<CertInfo>(dictionary);
			if (!Validation(certInfo))
			{
				return null;
			}
			if (string.IsNullOrEmpty(certInfo.CertId))
			{
				certInfo.CertId = certInfo.Serial + certInfo.Issuer;
			}
			if (!dictionary.ContainsKey("ValidFromUTC"))
			{
				throw new Exception("Отсутсвует utc время. Ключ ValidFromUTC");
			}
			certInfo.ValidFromUTC = ParserHelper.ParseUtcDateTime(dictionary["ValidFromUTC"].ToString());
			certInfo.ValidFrom = certInfo.ValidFromUTC.ToLocalTime();
			if (!dictionary.ContainsKey("ValidToUTC"))
			{
				throw new Exception("Отсутсвует utc время. Ключ ValidToUTC");
			}
			certInfo.ValidToUTC = ParserHelper.ParseUtcDateTime(dictionary["ValidToUTC"].ToString());
			certInfo.ValidTo = certInfo.ValidToUTC.ToLocalTime();
			certInfo.PublicKey = ParsePublicKey(dictionary);
			certInfo.HashAlgs = ParseHashAlgs(dictionary);
			if (dictionary.ContainsKey("X500NameDescription"))
			{
				certInfo.X500Subject = (string)dictionary["X500NameDescription"];
			}
			if (dictionary.TryGetValue("Extensions", out object extensionsObj) && extensionsObj is List<object> extensions)
			{
				var extDicts = extensions.OfType<Dictionary<string, object>>().ToList();
				certInfo.Extensions = extDicts.Select(e => e.ToCertExtension()).ToArray();
			}
			// Синхронизируем все произведенные рассчеты с SourceDictionary
			FixDictionary(certInfo);

			// Преобразование строк в Dictionary
			if (dictionary.ContainsKey("OIDIssuer"))
			{
				certInfo.OIDIssuer = ParseDictionaryStrStr((string)dictionary["OIDIssuer"]);
			}
			if (dictionary.ContainsKey("OIDDescription"))
			{
				certInfo.OIDDescription = ParseDictionaryStrStr((string)dictionary["OIDDescription"]);
			}
			return certInfo;
		}

		private static Dictionary<string, string> ParseDictionaryStrStr(string input)
		{
			var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match match in _pairRegex.Matches(input))
			{
				string key = match.Groups["key"].Value.Trim();
				string value = match.Groups["value"].Value.Trim();

				// Убираем обрамляющие кавычки у значений
				if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
				{
					value = value.Substring(1, value.Length - 2);
				}

				// Сохраняем пару (если ключ уже есть — переписывается)
				result[key] = value;
			}

			return result;
		}

		private static bool Validation(CertInfo certInfo)
		{
			if (certInfo == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Синхронизация обновленных данных
		/// </summary>
		/// <param name="certInfo"></param>
		private static void FixDictionary(CertInfo certInfo)
		{
			if (certInfo.SourceDictionary.ContainsKey("SubjectTags"))
			{
				certInfo.SourceDictionary["SubjectTags"] = certInfo.SubjectTags.ToDictionary(k => k.Key, k => (object)k.Value);
			}
			if (certInfo.SourceDictionary.ContainsKey("IssuerTags"))
			{
				certInfo.SourceDictionary["IssuerTags"] = certInfo.IssuerTags.ToDictionary(k => k.Key, k => (object)k.Value);
			}
			certInfo.SourceDictionary["ValidFrom"] = certInfo.ValidFrom;
			certInfo.SourceDictionary["ValidFromUTC"] = certInfo.ValidFromUTC;
			certInfo.SourceDictionary["ValidTo"] = certInfo.ValidTo;
			certInfo.SourceDictionary["ValidToUTC"] = certInfo.ValidToUTC;
		}

		/// <summary>
		/// Распарсиваем алгоритмы хеширования
		/// </summary>
		/// <param name="dictionary"></param>
		/// <returns></returns>
		private static Oid[] ParseHashAlgs(Dictionary<string, object> dictionary)
		{
			if (!(dictionary.TryGetValue("PublicKeyHashAlgs", out object hashAlgsValue) && hashAlgsValue is string strAlgs))
			{
				return Array.Empty<Oid>();
			}

			string[] lines = strAlgs.Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			List<Oid> hashAlgs = new List<Oid>(lines.Length);
			foreach (string oidFriendlyString in lines)
			{
				int bracketIndex = oidFriendlyString.IndexOf(" (", StringComparison.Ordinal);
				string value = ((bracketIndex > 0) ? oidFriendlyString.Substring(0, bracketIndex) : oidFriendlyString);
				if (!string.IsNullOrEmpty(value))
				{
					hashAlgs.Add(new Oid(value.Trim()));
				}
			}

			return hashAlgs.ToArray();
		}

		/// <summary>
		/// Парсим публичный ключ
		/// </summary>
		/// <param name="dictionary"></param>
		/// <returns></returns>
		private static PublicKey ParsePublicKey(Dictionary<string, object> dictionary)
		{
			if (dictionary.ContainsKey("PublicKeyAlg") && dictionary.ContainsKey("PublicKey") && dictionary.ContainsKey("PublicKeyParams"))
			{
				string strPublicKey = (string)dictionary["PublicKey"];
				string strPublicKeyAlg = (string)dictionary["PublicKeyAlg"];
				string strPublicKeyParams = (string)dictionary["PublicKeyParams"];
				if (!string.IsNullOrEmpty(strPublicKeyAlg) && !string.IsNullOrEmpty(strPublicKey) && !string.IsNullOrEmpty(strPublicKeyParams))
				{
					Oid oid;
					int bracketIndex = strPublicKeyAlg.IndexOf(" (", StringComparison.Ordinal);
					if (bracketIndex > 0)
					{
						oid = new Oid(strPublicKeyAlg.Substring(0, bracketIndex));
					}
					else
					{
						oid = new Oid(strPublicKeyAlg);
					}
					byte[] key = ConvertUtils.StringToByteArrayFastest(strPublicKey);
					byte[] parameters = ConvertUtils.StringToByteArrayFastest(strPublicKeyParams);
					return new System.Security.Cryptography.X509Certificates.PublicKey(oid, new AsnEncodedData(oid, parameters), new AsnEncodedData(oid, key));
				}
			}
			return null;
		}

		private static readonly Regex _pairRegex = new Regex(
	@"(?<key>[^=,]+)=(?<value>""[^""]*""|[^,]*)",
	RegexOptions.Compiled
);

	}
}
