/*
 * Configures a client for the КАРМА service and builds the request objects and connectivity checks
 * it sends. The service address comes from a constructor URL, a UrlAddress assignment or an init
 * string. The constructors and ParseInitString pass it through GetLocalhostUrl, which can replace
 * a local or incomplete address and the access token with the connection point from
 * ServiceRegInfo.Load("carma"). GetRequestObj stamps each request with this instance's ClientId, a
 * snapshot of the store set and the normalized init string. PingService and PingServiceAsync send
 * a test-connection request and can then call CheckVersion, which rejects a service whose
 * carmaVersion is below MinimumRequiredVersion.
 */
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Common.Constants;

namespace Briraria.Carma.Cryptography.Client
{
	public partial class CarmaClient: CarmaClientBase
	{
		/// <summary>
		/// Holds the init string as given or, after a successful key=value parse, the rebuilt form
		/// with CLIENT_ID ensured; every request object sends it as extInitParams.
		/// </summary>
		private string _extInitParams = string.Empty;
		/// <summary>
		/// 4 * 1024 * 1024 = 4,194,304 bytes.
		/// </summary>
		public int StreamBufferSize = 4 * 1024 * 1024;

		/// <summary>
		/// Holds the default CarmaStoreNameAddress plus any stores from SetStores; entries that
		/// compare equal are kept once.
		/// </summary>
		private HashSet<CarmaStoreNameAddress> _currentStores;

		/// <summary>
		/// Минимально необходимая версия сервиса КАРМА
		/// </summary>
		public const string MinimumRequiredVersion = "56.0.96";

		/// <summary>
		/// Includes a new Guid per instance, so two clients in one process send different ids; it
		/// is also the default CLIENT_ID for init strings.
		/// </summary>
		public string ClientId = $"CarmaClient[{LibraryInfo.FrameworkVersion}]_{LibraryInfo.LibraryVersion}_{Guid.NewGuid()}";

		/// <summary>
		/// Returns a copy, so changing the list does not alter the client's stores.
		/// </summary>
		public List<CarmaStoreNameAddress> CurrentStores => _currentStores.ToList();

		/// <summary>
		/// Адрес сервиса КАРМа
		/// </summary>
		public string UrlAddress
		{
			get { return _url; }
			// Unlike the constructors, this assignment does not run GetLocalhostUrl, so the
			// address is used as given.
			set { this._url = value; }
		}

		/// <summary>
		/// Строка инициализации клиента КАРМа. При попытке установить эту строку напрямую вызывается метод ParseInitString.
		///
		/// </summary>
		public string InitString
		{
			get { return _extInitParams; }
			set
			{
				// The raw value is stored first; ParseInitString may then replace it with the
				// normalized key=value form.
				_extInitParams = value;
				ParseInitString(value);
			}
		}
		/// <summary>
		/// Создает экземпляр класса CarmaClient
		/// </summary>
		/// <param name="url">Адрес службы КАРМа. Если пустая строка или null, то КАРМа будет искать сервис на localwebhost</param>
		public CarmaClient(string url) : this()
		{
			if (!String.IsNullOrEmpty(url))
			{
				// The parameterless constructor already resolved the base address; resolving again
				// lets the passed URL be checked and replaced if it is local or incomplete.
				this._url = url;
				GetLocalhostUrl();
			}
		}

		public CarmaClient(string url, string extInitParams): this(url)
		{
			// Set before parsing so that, if parsing returns early or stops on an error, the raw
			// string is still what requests send.
			this._extInitParams = extInitParams;
			ParseInitString(extInitParams);
		}

		/// <summary>
		/// Создает экземпляр класса CarmaClient
		/// </summary>
		public CarmaClient() : base()
		{
			_currentStores = new HashSet<CarmaStoreNameAddress> {new CarmaStoreNameAddress()};

			GetLocalhostUrl();
		}

		public void GetLocalhostUrl()
		{
			string urlType = string.Empty;
			string urlAddressTmp = string.Empty;
			string urlHostname = string.Empty;
			string urlPath = string.Empty;
			string urlPort = string.Empty;

			if (_url.Contains("://"))
			{
				urlType = _url.Split(new[] { ':' })[0]; // http
				urlAddressTmp = _url.Substring(urlType.Length + 3); // server:port/methodpath

				if (urlAddressTmp.Contains("/"))
				{
					urlHostname = urlAddressTmp.Split(new[] { '/' })[0]; // server:port
					urlPath = urlAddressTmp.Substring(urlHostname.Length); // /methodpath
				}
				else
				{
					urlHostname = urlAddressTmp; // server:port
					urlPath = "/";
				}

				if (urlHostname.Contains(":"))
				{
					// Only the first two parts are used, so anything after a second colon is
					// ignored.
					string[] parseParams = urlHostname.Split(new[] { ':' });
					urlHostname = parseParams[0]; // server
					urlPort = parseParams[1]; // port
				}
			}

			if (string.IsNullOrEmpty(urlAddressTmp)
				||
				(
					(urlHostname == "localhost" || urlHostname == "127.0.0.1")
					&&
					(!(urlType.StartsWith("http")) || string.IsNullOrEmpty(urlPort))
				)
			)
			{
				if (string.IsNullOrEmpty(urlType))
				{
					urlType = "http";
				}
				try
				{
					var cp = ServiceRegInfo.Load("carma").GetConnectionPoint(urlType);
					if (cp != null)
					{
						if (urlType.StartsWith("http"))
						{
							// When the original URL had no "://", urlPath is empty and the
							// connection point's url is used alone.
							_url = cp.url.Replace("://localhost", "://127.0.0.1") + urlPath;
						}
						_accessToken = cp.accessToken;
					}
				}
				catch (System.Exception)
				{
				}
			}
		}

		/// <summary>
		/// Rebuilds the set from scratch, so the default store stays and stores from earlier calls
		/// are dropped.
		/// </summary>
		public void SetStores(CarmaStoreNameAddress[] additionalStores)
		{
			_currentStores = new HashSet<CarmaStoreNameAddress>();
			_currentStores.Add(new CarmaStoreNameAddress());
			foreach (CarmaStoreNameAddress store in additionalStores)
			{
				_currentStores.Add(store);
			}
		}

		public bool CanDo(string methodName)
		{
			// Reports every method as supported; methodName is not examined.
			return true;
		}


		/// <summary>
		/// Returns true when the runtime type of d has no public property with that exact name or
		/// when its value is null.
		/// </summary>
		bool PropertyIsNull(dynamic d, string propertyName)
		{
			PropertyInfo p = ((Type)d.GetType()).GetProperties().FirstOrDefault(p => p.Name.Equals(propertyName));
			return p == null || p.GetValue(d, null) == null;
		}

		/// <summary>
		/// Парсит строку инициализации и заполняет необходимые поля
		/// </summary>
		/// <param name="initStr">Строка инициализации</param>
		private void ParseInitString(string initStr)
		{
			// An empty init string only re-resolves the current address; _extInitParams stays as
			// the caller set it.
			if (string.IsNullOrEmpty(initStr))
			{
				GetLocalhostUrl();
				return;
			}

			// Формат "host:port$tokenBase64"
			var hostToken = initStr.Split(new[] { '$' }, 2);
			if (hostToken.Length == 2 && !hostToken[0].Contains("="))
			{
				_url = "http://" + hostToken[0];
				_accessToken = hostToken[1];
				return;
			}

			try
			{
				if (initStr[initStr.Length - 1] != ';')
				{
					initStr += ";";
				}

				// Разбиваем строку на параметры
				var parsedStringCollection = initStr.Split(new[] { ';' });

				var argDictionary = new Dictionary<string, string>();

				// Разбиваем каждый параметр на ключ-значение
				foreach (string arg in parsedStringCollection)
				{
					if (!String.IsNullOrEmpty(arg))
					{
						// Splitting on the first '=' only lets values contain '='. An entry
						// without '=' makes keyValue[1] throw and a repeated key makes Add throw;
						// the empty catch then ends parsing, keeping any SERVER already applied
						// and the init string as given.
						var keyValue = arg.Split(new[] { '=' }, 2);

						var key = keyValue[0];
						var value = keyValue[1];

						if (key == "SERVER")
						{
							_url = value.Trim('"');
						}

						//Формируем clientId по умолчанию, если клиент не передал
						if (key == ("CLIENT_ID") && String.IsNullOrEmpty(value))
						{
							value = ClientId;
						}

						argDictionary.Add(key, value);
					}
				}

				//Если при передаче параметров из контрола 1С1 в строке инициализации идентификатор не передается, добавляется шаблонный
				if (!argDictionary.ContainsKey("CLIENT_ID"))
				{
					argDictionary.Add("CLIENT_ID", ClientId);
				}

				// The rebuilt string has no trailing ';' and always carries CLIENT_ID;
				// GetLocalhostUrl then resolves the SERVER address if it is local or incomplete.
				_extInitParams = string.Join(";", argDictionary.Select(p => p.Key + "=" + p.Value).ToArray());
				GetLocalhostUrl();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// currentStores is an array copy, so later SetStores calls do not change requests already
		/// built. Streamed requests start with streamId 0 and streamFinalChunk false.
		/// </summary>
		internal dynamic GetRequestObj(caMode mode, bool streamed = false)
		{
			dynamic request = new ExpandoObject();

			request.mode = mode;
			request.clientId = ClientId;
			request.currentStores = _currentStores.ToArray();
			request.extInitParams = (_extInitParams ?? string.Empty);

			if (streamed)
			{
				request.streamId = 0;
				request.streamFinalChunk = false;
			}

			return request;
		}
		internal dynamic GetRequestObjStream(caMode mode)
		{
			return GetRequestObj(mode, true);
		}

		public bool PingService(bool checkVersion, out string error)
		{
			dynamic oPing = GetRequestObj(caMode.mode_testconn);
			error = string.Empty;
			try
			{
				using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(PingRequestTimeoutMs)))
				{
					// Blocks the calling thread until the request finishes or the 5000 ms token
					// cancels it.
					RequestJson(this, oPing, cts.Token).GetAwaiter().GetResult();
					if (checkVersion)
					{
						// CheckVersion uses its own 5000 ms timeout and throws
						// CarmaServiceException, which the general catch turns into error text.
						CheckVersion();
					}
					return true;
				}
			}
			catch (OperationCanceledException)
			{
				error = $"Ошибка Ping: превышено время ожидания ({PingRequestTimeoutMs} мс)";
				return false;
			}
			catch (Exception ex)
			{
				error = ex.ToString();
				return false;
			}
		}

		/// <summary>
		/// Shared by the ping request and the GET in CheckVersion, each of which creates its own
		/// token source.
		/// </summary>
		private const int PingRequestTimeoutMs = 5000;

		/// <summary>
		/// Асинхронный метод проверки соединения с сервисом с таймаутом
		/// </summary>
		/// <param name="checkVersion">Проверять версию сервиса</param>
		/// <param name="token">Токен отмены операции</param>
		/// <returns>bool успех операции и текст ошибки</returns>
		public async Task<(bool Success, string Error)> PingServiceAsync(bool checkVersion = false, CancellationToken token = default)
		{
			dynamic oPing = GetRequestObj(caMode.mode_testconn);

			try
			{
				// The linked token cancels on the 5000 ms timer or on the caller's token; both
				// surface as OperationCanceledException and get the timeout message.
				using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(PingRequestTimeoutMs)))
				using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, token))
				{
					await RequestJson(this, oPing, linkedCts.Token);
					
					if (checkVersion)
					{
						CheckVersion();
					}
					
					return (true, string.Empty);
				}
			}
			catch (OperationCanceledException)
			{
				return (false, $"Ошибка Ping: превышено время ожидания ({PingRequestTimeoutMs} мс)");
			}
			catch (Exception ex)
			{
				return (false, ex.ToString());
			}
		}

		/// <summary>
		/// Проверяет версию сервиса. Генерирует исключение CarmaServiceException, 
		/// если версия сервиса не соответствует минимально необходимой для клиента
		/// </summary>
		public void CheckVersion()
		{
			try
			{
				using (CarmaRequest.CarmaRequest request = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
				{
					request.Method = "GET";
					using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(PingRequestTimeoutMs)))
					{
						string content;

						using (Stream s = request.GetResponseStream(cts.Token))
						{
							using var sr = new StreamReader(s);
							content = sr.ReadToEnd();
						}
						// Deserializing to dynamic yields a JsonElement, so GetProperty is used,
						// and it throws if carmaVersion is absent.
						var responsePacket = System.Text.Json.JsonSerializer.Deserialize<dynamic>(content);
						var version = (string)responsePacket.GetProperty("carmaVersion").GetString();
						// Version compares numerically component by component, so "56.0.100"
						// passes and "56.0.95" fails, unlike a string comparison.
						if (Version.Parse(MinimumRequiredVersion) > Version.Parse(version))
							throw new Exception(String.Format("Клиент не поддерживает версию сервиса КАРМА ({0}). Необходима версия не ниже {1}",
															  version, MinimumRequiredVersion));
					}
				}
			}
			catch (OperationCanceledException)
			{
				throw new CarmaServiceException($"Ошибка Ping: превышено время ожидания ({PingRequestTimeoutMs} мс)");
			}
			catch (Exception ex)
			{
				// The version-mismatch exception above and any request, read or parse error are
				// rethrown as CarmaServiceException carrying only the message.
				throw new CarmaServiceException(ex.Message);
			}
		}
	}
}
