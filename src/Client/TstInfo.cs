using System;
using System.Collections.Generic;
using Briraria.Carma.Cryptography.Client.Helpers;

#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация о tst
	/// </summary>
	public class TstInfo
	{
		/// <summary>
		/// GeneralizedTime
		/// </summary>
		public DateTime TimeStampUTC { get; set; }

		/// <summary>
		/// GeneralizedTime
		/// </summary>
		public DateTime TimeStamp => this.TimeStampUTC.ToLocalTime();

		/// <summary>
		/// Версия tst
		/// </summary>
		public string Version { get; set; } = string.Empty;
		/// <summary>
		/// Серийный номер tst
		/// </summary>
		public string Serial { get; set; } = string.Empty;
		/// <summary>
		/// Политика tst
		/// </summary>
		public string Policy { get; set; } = string.Empty;
		/// <summary>
		/// Алгоритм хеширования
		/// </summary>
		public string HashAlgorithm { get; set; } = string.Empty;
		/// <summary>
		/// Хеш
		/// </summary>
		public string HashValue { get; set; } = string.Empty;
		/// <summary>
		/// Точность
		/// </summary>
		public string Accuracy { get; set; } = string.Empty;
		/// <summary>
		/// Синхронизация времени
		/// </summary>
		public string Ordering { get; set; } = string.Empty;
		/// <summary>
		/// Случайное число
		/// </summary>
		public string Nonce { get; set; } = string.Empty;
		/// <summary>
		/// Описание
		/// </summary>
		public string Tsa { get; set; } = string.Empty;

		/// <summary>
		/// Создает экземпляр объекта на основе словаря, полученного при десерелизации
		/// </summary>
		/// <param name="dictionary">Словарь, полученный при десерелизации объекта <see cref="TstInfo"/></param>
		/// <returns>Экземпляр класса</returns>
		/// <exception cref="Exception"></exception>
		public static TstInfo ParseDictionary(Dictionary<string, object> dictionary)
		{
			TstInfo tstInfo = SerializableHelper.ParseDictionary<TstInfo>(dictionary);
			if (!dictionary.ContainsKey("UtcTime"))
				throw new Exception("Отсутсвует utc время. Ключ UtcTime");

			tstInfo.TimeStampUTC = ParserHelper.ParseUtcDateTime(dictionary["UtcTime"].ToString());

			return tstInfo;
		}
	}
}
