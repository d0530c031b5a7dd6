using System;
#nullable disable

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Информация о расширении
	/// </summary>
	public class CertExtension
	{
		/// <summary>
		/// Идентификатор
		/// </summary>
		public string OidValue { get; set; } = string.Empty;
		/// <summary>
		/// Название типа расширения
		/// </summary>
		public string OidFriendlyName { get; set; } = string.Empty;
		/// <summary>
		/// Сырые данные расширения
		/// </summary>
		public byte[] RawData { get; set; } = Array.Empty<byte>();
		/// <summary>
		/// Типизированные данные расширения
		/// </summary>
		public string FormattedData { get; set; } = string.Empty;
	}
}
