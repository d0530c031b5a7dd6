using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

using Briraria.Carma.Cryptography.Client.Converters;
using Briraria.Carma.Cryptography.Client.Extensions;
using Briraria.Carma.Cryptography.Client.Helpers;

#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация об аттрибутном сертификате
	/// </summary>
	public class AttrCertInfo
	{
		/// <summary>
		/// Версия аттрибутного сертификата
		/// </summary>
		public int Version { get; set; } = 2;

		/// <summary>
		/// Идентификатор аттрибутного сертификата
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Информация о владельце. Серийный номер сертификата
		/// </summary>
		public string HolderSerial { get; set; }

		/// <summary>
		/// Информация о владельце сертификата. Издатель сертификата
		/// </summary>
		public string HolderIssuer { get; set; }

		/// <summary>
		/// Информация о владельце сертификата
		/// </summary>
		public string HolderOIDIssuer { get; set; }

		/// <summary>
		/// Информация о владельце сертификата
		/// </summary>
		public string HolderX500NameIssuer { get; set; }

		/// <summary>
		/// Статус валидности серитификата
		/// </summary>
		public X509ChainStatusFlags Validity { get; set; }

		public int ValidityNumber { get; set; }

		/// <summary>
		/// Серийный номер сертификата
		/// </summary>
		public string Serial { get; set; }

		/// <summary>
		/// Алгоритм подписи
		/// </summary>
		public System.Security.Cryptography.Oid SignatureAlg { get; set; }

		/// <summary>
		/// Алгоритм хеширования
		/// </summary>
		public System.Security.Cryptography.Oid HashAlg { get; set; }

		/// <summary>
		/// Издатель сертификата
		/// </summary>
		public string Issuer { get; set; }

		/// <summary>
		/// Издатель сертификат. OID
		/// </summary>
		public string OIDIssuer { get; set; }

		/// <summary>
		/// Издатель сертификат. X500Name[2.5.4.X]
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
		/// IssuerUniqueId
		/// </summary>
		public string IssuerUniqueId { get; set; }

		/// <summary>
		/// Необработанные данные сертификата
		/// </summary>
		public byte[] RawData { get; set; }

		/// <summary>
		/// Словарь тегов атрибутного сертификата
		/// </summary>
		public Dictionary<string, string> AttributesTags { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Словарь тегов издателя
		/// </summary>
		public Dictionary<string, string> IssuerTags { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Словарь тегов холдера
		/// </summary>
		public Dictionary<string, string> HolderIssuerTags { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Списки аттрибутов
		/// </summary>
		public AttributeInfo[] Attributes { get; set; } = Array.Empty<AttributeInfo>();

		/// <summary>
		/// Расширения
		/// </summary>
		public CertExtension[] Extensions { get; set; } = Array.Empty<CertExtension>();

		/// <summary>
		/// Ошибка
		/// </summary>
			public string Error { get; set; }

		/// <summary>
		/// Истек
		/// </summary>
		public bool Expired
		{
			get
			{
				if ((Validity & X509ChainStatusFlags.NotTimeValid) == X509ChainStatusFlags.NotTimeValid)
				{
					return true;
				}

				return ValidFromUTC > DateTime.UtcNow || ValidToUTC < DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Сертификат подписчика
		/// </summary>
		public CertInfo IssuerCert { get; set; }

		/// <summary>
		/// Словарь, полученный при десерализации
		/// Использовался для кэширования в локальной БД
		/// </summary>
		public Dictionary<string, object> SourceDictionary { get; set; }

		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="AttrCertInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		public static AttrCertInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			AttrCertInfo attrCert = SerializableHelper.ParseDictionary<AttrCertInfo>(dictionary);
			if (attrCert == null)
				return null;

			if (!dictionary.ContainsKey("ValidFromUTC"))
				return null;

			DateTime? validFromUTC = ParserHelper.ParseUtcDateTimeNullable(dictionary["ValidFromUTC"].ToString());
			if (!validFromUTC.HasValue)
				return null;

			attrCert.ValidFromUTC = validFromUTC.Value;
			attrCert.ValidFrom = attrCert.ValidFromUTC.ToLocalTime();

			if (!dictionary.ContainsKey("ValidToUTC"))
				return null;

			DateTime? validToUTC = ParserHelper.ParseUtcDateTimeNullable(dictionary["ValidToUTC"].ToString());
			if (!validToUTC.HasValue)
				return null;

			attrCert.ValidToUTC = validToUTC.Value;
			attrCert.ValidTo = attrCert.ValidToUTC.ToLocalTime();

			if (dictionary.ContainsKey("AttributesTags"))
			{
				attrCert.SourceDictionary["AttributesTags"] = attrCert.AttributesTags.ToDictionary(k => k.Key, k => (object)k.Value);
			}

			if (dictionary.TryGetValue("Extensions", out object extensionsObj) && extensionsObj is List<object> extensions)
			{
				var extDicts = extensions.OfType<Dictionary<string, object>>().ToList();
				attrCert.Extensions = extDicts.Select(e => e.ToCertExtension()).ToArray();
			}

			if (dictionary.TryGetValue("IssuerCert", out object issuerCertObj) && issuerCertObj is Dictionary<string, object> issuerCertDict)
			{
				attrCert.IssuerCert = CertInfo.ParseDictionary(issuerCertDict);
			}

			// Синхронизация обновленных данных
			FixDictionary(attrCert);

			return attrCert;
		}

		/// <summary>
		/// Синхронизирует обновленные значения в SourceDictionary
		/// </summary>
		private static void FixDictionary(AttrCertInfo attrCert)
		{
			if (attrCert.SourceDictionary.ContainsKey("Attributes"))
			{
				attrCert.SourceDictionary["Attributes"] = attrCert.Attributes;
			}
			if (attrCert.SourceDictionary.ContainsKey("Extensions"))
			{
				attrCert.SourceDictionary["Extensions"] = attrCert.Extensions;
			}
		}
	}
}
