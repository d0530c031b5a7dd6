/*
 * Verifies a detached raw signature over data through the service. The signature goes into the
 * request as Base64, the signer's certificate is named by its identifier, and the data stream is
 * sent alongside the request. The verifyResult part of the JSON reply is turned into a dictionary
 * and parsed into a VerifyResult.
 */
using System;
using System.ComponentModel.Design.Serialization;
using System.Dynamic; // pro ExpandoObject
using System.IO;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client.Converters;
using Microsoft.CSharp.RuntimeBinder;


namespace Briraria.Carma.Cryptography.Client
{
	public partial class CarmaClient : CarmaClientBase
	{
		public async Task<VerifyResult> VerifyRawTurnkeyAsync( string certId, byte[] signature, string hashAlg, Stream? data, CancellationToken token )
		{
			// isAttached is always false here, so the content comes from the data stream; hashAlg
			// is set only when non-empty, otherwise the request has no hashAlg member.
			dynamic request = this.GetRequestObj( caMode.mode_VerifyRaw, false );
			request.senderCertId = certId;
			request.sendSignData = Convert.ToBase64String(signature); // ziskame base64 binar
			request.isAttached = false;
			if( !string.IsNullOrEmpty(hashAlg) )
				request.hashAlg = hashAlg;
			
			dynamic ret = await this.RequestJsonBinStreamOutputDataAsync( request, data, token ).ConfigureAwait(false);
			JsonElement result = (JsonElement) ret.GetProperty("verifyResult");

			return VerifyResult.ParseDictionary( result.ToDictionaryRecursive() );
		}
	}
}
