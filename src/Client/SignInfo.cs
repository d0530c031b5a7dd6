using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

using Briraria.Carma.Cryptography.Client.Extensions;
using Briraria.Carma.Cryptography.Client.Helpers;

#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация о подписи
	/// </summary>
	public class SignInfo
	{
		/// <summary>
		/// Идентификатор подписи
		/// </summary>
		public string SignId { get; set; }

		/// <summary>
		/// Комментарий
		/// </summary>
		public string Comment { get; set; }

		/// <summary>
		/// Uri
		/// </summary>
		public string Uri { get; set; }

		/// <summary>
		/// Время подписи
		/// </summary>
		public DateTime? SignTime { get; set; }

		/// <summary>
		/// Время подписи. UTC
		/// </summary>
		public DateTime? SignTimeUTC { get; set; }

		/// <summary>
		/// Алгоритм подписи
		/// </summary>
		public Oid SignAlg { get; set; }

		/// <summary>
		/// Алгоритм хэширования
		/// </summary>
		public Oid HashAlg { get; set; }

		/// <summary>
		/// Атрибуты
		/// </summary>
		public CarmaCMSSignatureExtension[] Extensions { get; set; } = Array.Empty<CarmaCMSSignatureExtension>();

		/// <summary>
		/// Присоединенная подпись
		/// </summary>
		public bool IsAttached { get; set; }

		/// <summary>
		/// Результат верификации подписи
		/// </summary>
		[AltName("VerifyResultEx")]
		public VerifyResult VerifyResult { get;  set; } = new VerifyResult();

		/// <summary>
		/// Аттрибутный сертификат
		/// </summary>
		public AttrCertInfo AttrCert { get; set; }

		/// <summary>
		/// Сертификат подписи
		/// </summary>
		public CertInfo SignCert { get; set; }

		/// <summary>
		/// Информация о штампе времени
		/// </summary>
		public TstInfo TstInfo { get; set; }

		/// <summary>
		/// Дополнительные подписи
		/// </summary>
		public SignInfo[] CoSigners { get; set; } = Array.Empty<SignInfo>();

		/// <summary>
		/// Словарь, полученный при десерелизации
		/// Использовался для кэширования в локальной БД
		/// </summary>
		public Dictionary<string, object> SourceDictionary { get; set; }

		/// <summary>
		/// Generates a dictionary of serializable properties and values from the current instance.
		/// If some property is null then will be added with null value in dictionary.
		/// </summary>
		/// <returns>A dictionary where keys are property names and values are their corresponding values.</returns>
		public Dictionary<string, object> GenerateDictionary()
		{
			// Retrieve all public instance properties.
			PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
			var dict = new Dictionary<string, object>();

			foreach (PropertyInfo property in properties)
			{
				// Skip the property with the specified name.
				if (property.Name == "SourceDictionary")
				{
					continue;
				}

				object value = property.GetValue(this);

				// Add property name and value to the dictionary.
				if (value is Oid oid)
				{
					value = oid.Value ?? "";
				}
				dict[property.Name] = value;
			}

			return dict;
		}

		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="SignInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		public static SignInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			SignInfo signInfo = SerializableHelper.ParseDictionary<SignInfo>(dictionary);

			if (signInfo == null)
				return null;

			if (dictionary.ContainsKey("SignTimeUTC"))
			{
				signInfo.SignTimeUTC = dictionary["SignTimeUTC"] as DateTime? ?? ParserHelper.ParseUtcDateTimeNullable(dictionary["SignTimeUTC"]?.ToString());
				signInfo.SignTime = signInfo.SignTimeUTC?.ToLocalTime();
				signInfo.SourceDictionary["SignTime"] = signInfo.SignTime;
				signInfo.SourceDictionary["SignTimeUTC"] = signInfo.SignTimeUTC;
			}
			signInfo.TstInfo = signInfo.Extensions.FirstOrDefault(ext => ext.OID == CarmaCMSSignatureExtension.TimeStampExtensionOID)?.ToTstInfo();
			signInfo.SourceDictionary["TstInfo"] = signInfo.TstInfo;

			FixDictionary(signInfo);

			return signInfo;
		}

		private static void FixDictionary(SignInfo signInfo)
		{
			if ((signInfo.AttrCert != null) && signInfo.SourceDictionary.ContainsKey("AttrCert"))
			{
				var attrCertDict = (Dictionary<string, object>)signInfo.SourceDictionary["AttrCert"];
				if (attrCertDict.ContainsKey("Attributes"))
				{
					attrCertDict["Attributes"] = signInfo.AttrCert.Attributes;
				}
				if (attrCertDict.ContainsKey("Extensions"))
				{
					attrCertDict["Extensions"] = signInfo.AttrCert.Extensions;
				}
				signInfo.SourceDictionary["AttrCert"] = attrCertDict;
			}
		}
	}
}
