/*
 * Replaces the process-wide ServicePointManager certificate callback with one that accepts every
 * server certificate and logs any policy errors. The previous callback is saved so it can be put
 * back later. It also shortens service-point idle time and can set Expect100Continue.
 * ShowPropertiesServicePoint logs the connection settings for a URL at debug level.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace RenriDex.FrameWork
{
	internal class EasySslValidator : ProjetoBase
	{
		internal static readonly log4net.ILog log = log4net.LogManager.GetLogger("EasySSLValidator");
		/// <summary>
		/// Holds the callback that was installed before OverrideValidation ran. Calling
		/// OverrideValidation twice before RestoreValidation would store OnValidateCertificate
		/// here.
		/// </summary>
		private static RemoteCertificateValidationCallback _orgCallback;
		
		
		/// <summary>
		/// Returns true in every case; it logs an error only when sslPolicyErrors is not None.
		/// </summary>
		private static bool OnValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors != SslPolicyErrors.None)
				Log.Error(String.Format("<unauthenticated servers allowed by Easy>"+
				                        "Configurando o CLIENTE para permitir a comunicação com SERVIDOR não autenticado (Certificado Remoto). Gerou erro de certificado durante autenticação SSPI entre Cliente e Servidor. Erro[{0}]",
				                        sslPolicyErrors.ToString()));
			
			return true;  // Let the communication past if needed
		}
		
		public static void OverrideValidation()
		{
			_orgCallback = ServicePointManager.ServerCertificateValidationCallback;
			ServicePointManager.ServerCertificateValidationCallback = OnValidateCertificate;
			// A 10 ms idle time makes pooled connections expire quickly, so new connections pick
			// up the new callback.
			ServicePointManager.MaxServicePointIdleTime = 10;
			// The 20 ms wait is longer than the 10 ms idle time set just above.
			System.Threading.Thread.Sleep(20);	// se necessário, aguarde conexao nova
		}
		
		public static void OverrideValidation(bool setExpect100)
		{
			OverrideValidation();
			ServicePointManager.Expect100Continue = setExpect100;
		}
		
		public static void RestoreValidation()
		{
			// Only the callback is restored; MaxServicePointIdleTime and Expect100Continue keep
			// the values set by OverrideValidation.
			ServicePointManager.ServerCertificateValidationCallback = _orgCallback;
		}

		public static void ShowPropertiesServicePoint(string urlWebServiceCliente)
		{
			// The Uri constructor throws UriFormatException on a malformed URL string.
			Uri Url = new Uri(urlWebServiceCliente);
			ServicePoint sp = ServicePointManager.FindServicePoint(Url);
			Log.Debug("Executando chamada FindServicePoint()...");
			Log.Debug(string.Format("Address = {0} ", sp.Address.ToString()));
			Log.Debug(string.Format("IdleSince = "+sp.IdleSince.ToString()));
			Log.Debug(string.Format("MaxIdleTime = "+sp.MaxIdleTime));
			Log.Debug(string.Format("ConnectionName = "+sp.ConnectionName));
			Log.Debug(string.Format("ConnectionLimit = "+sp.ConnectionLimit));
			Log.Debug(string.Format("CurrentConnections = "+sp.CurrentConnections));
			if (sp.Certificate == null)
				Log.Debug("Certificate = (null)");
			else
				Log.Debug(string.Format("Certificate = "+sp.Certificate.ToString()));
			if (sp.ClientCertificate == null)
				Log.Debug(string.Format("ClientCertificate = (null)"));
			else
				Log.Debug(string.Format("ClientCertificate = "+sp.ClientCertificate.ToString()));
			Log.Debug(string.Format("ProtocolVersion = "+sp.ProtocolVersion));
			Log.Debug(string.Format("SupportsPipelining = "+sp.SupportsPipelining.ToString()));
			Log.Debug(string.Format("UseNagleAlgorithm = "+sp.UseNagleAlgorithm.ToString()));
			Log.Debug(string.Format("Expect 100-continue = "+sp.Expect100Continue.ToString()));
		}
		
	}
}
