using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using Briraria.Carma.Cryptography.Client.Extensions;
using Briraria.Carma.Cryptography.Client.Helpers;

#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация о состоянии сертификата
	/// </summary>
	public class CrlInfo
	{

		[AltName("AuthorityKeyId")]
		public string m_AuthorityKeyId { get; set; }

		/// <summary>
		/// Издатель сертификата (полное имя)
		/// </summary>
		[AltName("Issuer")]
		public string m_Issuer { get; set; }

		/// <summary>
		/// Издатель сертификат. X500Name[2.5.4.X]
		/// </summary>
		[AltName("X500NameIssuer")]
		public string m_X500NameIssuer { get; set; }

		/// <summary>
		/// Издатель сертификат. В формате [[2.5.4.X]]=имя
		/// </summary>
		[AltName("OIDIssuer")]
		public string m_OIDIssuer { get; set; }
		[AltName("Number")]
		public int m_Number { get; set; }
		[AltName("ValidFrom")]
		public DateTime m_ValidFrom { get; set; }
		[AltName("ValidFromUTC")]
		public DateTime m_ValidFromUTC { get; set; }
		[AltName("ValidTo")]
		public DateTime m_ValidTo { get; set; }
		[AltName("ValidToUTC")]
		public DateTime m_ValidToUTC { get; set; }
		/// <summary>
		/// Список Id отозванных сертификатов
		/// </summary>
		public List<string> m_RevokedCertsId { get; set; } = new List<string>();

		[AltName("RawData")]
		public byte[] m_RawData { get; set; }

		/// <summary>
		/// Словарь, полученный при десерелизации
		/// Использовался для кэширования в локальной БД
		/// </summary>
		public Dictionary<string, object> SourceDictionary { get; set; }

		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="CrlInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		public static CrlInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			var crlInfo = SerializableHelper.ParseDictionary<CrlInfo>(dictionary);

			if (crlInfo == null)
				return null;

			if (dictionary.ContainsKey("RevokedCerts") && dictionary["RevokedCerts"] != null)
				crlInfo.m_RevokedCertsId = ((List<object>)dictionary["RevokedCerts"]).Select(p => (string)p).ToList();

			if (dictionary.TryGetValue("Extensions", out object extensionsObj) && extensionsObj is List<object> extensions)
			{
				var extDicts = extensions.OfType<Dictionary<string, object>>().ToList();
				crlInfo.Extensions = extDicts.Select(e => e.ToCertExtension()).ToArray();
			}

			if (!dictionary.ContainsKey("ValidFromUTC"))
				throw new Exception("Отсутсвует utc время. Ключ ValidFromUTC");
			crlInfo.m_ValidFromUTC = ParserHelper.ParseUtcDateTime(dictionary["ValidFromUTC"].ToString());
			crlInfo.m_ValidFrom = crlInfo.m_ValidFromUTC.ToLocalTime();
			if (!dictionary.ContainsKey("ValidToUTC"))
				throw new Exception("Отсутсвует utc время. Ключ ValidToUTC");
			crlInfo.m_ValidToUTC = ParserHelper.ParseUtcDateTime(dictionary["ValidToUTC"].ToString());
			crlInfo.m_ValidTo = crlInfo.m_ValidToUTC.ToLocalTime();

			crlInfo.SourceDictionary["ValidFrom"] = crlInfo.m_ValidFrom;
			crlInfo.SourceDictionary["ValidFromUTC"] = crlInfo.m_ValidFromUTC;
			crlInfo.SourceDictionary["ValidTo"] = crlInfo.m_ValidTo;
			crlInfo.SourceDictionary["ValidToUTC"] = crlInfo.m_ValidToUTC;
			return crlInfo;
		}

		public CertExtension[] Extensions { get; set; } = Array.Empty<CertExtension>();
	}

}
