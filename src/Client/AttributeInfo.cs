using System.Collections.Generic;
using Briraria.Carma.Cryptography.Client.Helpers;
#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация об аттрибуте
	/// </summary>
	public class AttributeInfo
	{
		/// <summary>
		/// Название OID аттрибута
		/// </summary>
		public string OidFriendlyName { get; set; }
		/// <summary>
		/// Значение OID аттрибута
		/// </summary>
		public string OidValue { get; set; }
		/// <summary>
		/// Необработанные данные аттрибута
		/// </summary>
		public byte[] RawData { get; set; }
		/// <summary>
		/// Форматированные данные аттрибута
		/// </summary>
		public string FormattedData { get; set; }


		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="AttributeInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		public static AttributeInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			return SerializableHelper.ParseDictionary<AttributeInfo>(dictionary);
		}

	}
}
