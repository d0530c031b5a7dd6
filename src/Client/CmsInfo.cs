using System;
using System.Collections.Generic;
using Briraria.Carma.Cryptography.Client.Helpers;
#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация об CMS сертификате
	/// </summary>
	public class CmsInfo
	{
		/// <summary>
		/// Cписок сертификатов подписи
		/// </summary>
		public CertInfo[] Certs { get; set; } = Array.Empty<CertInfo>();
		/// <summary>
		/// Тип контента
		/// </summary>
		public string ContentType { get; set; }
		/// <summary>
		/// Словарь, полученный при десерелизации
		/// Использовался для кэширования в локальной БД
		/// </summary>
		public Dictionary<string, object> SourceDictionary { get; set; }

		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="CmsInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		public static CmsInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			return SerializableHelper.ParseDictionary<CmsInfo>(dictionary);
		}
	}

}
