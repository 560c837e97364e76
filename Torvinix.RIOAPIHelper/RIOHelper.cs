/*
 * Wraps the HTTPS API of one Cloud Link unit. It logs in and keeps the authentication cookie, then
 * sends XML requests that define interfaces on a channel, report their connection and input state,
 * and report card swipes. Every request method except LoginAsync first calls
 * ValidateAuthenticationCookieAsync, which logs in again when the stored cookie is missing or
 * expired; on success each one takes the renewed cookie from the response through
 * ParseAuthenticationCookie. Each response and each WebException is passed to
 * HandleAvailabilityCallBack, which raises CloudLinkConnectionEvent when reachability flips.
 * StartPollingTask runs one loop per channel that opens a polling session, waits on a long poll
 * and hands each parsed reply to PollingResponseEvent, blocking on a static signal until
 * interfaceCollection holds an interface.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging.Core;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Genetec.Sdk.Diagnostics.Logging;
using System.Xml.Serialization;

namespace Torvinix.RIOAPIHelper
{
    /// <summary>
    /// One instance serves one unit, identified by m_unitGuid and addressed by m_ipAddress and
    /// m_port. State shared between the request methods and the polling loop lives in instance
    /// fields: authenticationCookie, errorDescription, isCloudlinkReachable and
    /// interfaceCollection. Methods report failure by returning false, null or a false tuple rather
    /// than throwing, and leave a readable reason in errorDescription for most non-network
    /// failures.
    /// </summary>
    public class RIOHelper : IDisposable
    {
        #region - Variables -
        /// <summary>
        /// Copied into every CloudLinkConnectionEventArgs and PollingResponseEventArgs so
        /// subscribers can tell which unit raised the event.
        /// </summary>
        private Guid m_unitGuid = Guid.Empty;
        private string m_ipAddress = string.Empty;
        /// <summary>
        /// The constructor always overwrites this; it is the port placed after the address in every
        /// request URL, so 443 only shows until construction ends.
        /// </summary>
        private ushort m_port = 443;
        private string m_username = string.Empty;
        private string m_password = string.Empty;
        /// <summary>
        /// Holds "Cloud Link Error : " plus the message of the last non-WebException failure and is
        /// set back to empty by every successful request; a WebException return path does not write
        /// it, so it can still show an older error after a network failure.
        /// </summary>
        private string errorDescription = "";
        /// <summary>
        /// Set only by ParseAuthenticationCookie and added to the cookie container of every request
        /// except login; it stays null until the first successful login, which is why
        /// ValidateAuthenticationCookieAsync checks for null before checking Expired.
        /// </summary>
        private Cookie authenticationCookie;
        /// <summary>
        /// Starts true, so the first successful request raises no CloudLinkConnectionEvent; only a
        /// change in reachability, as decided by IsConnectionException, fires the event.
        /// </summary>
        public bool isCloudlinkReachable { get; private set; } = true;
        /// <summary>
        /// Created per instance in the constructor and disposed in Dispose; every method traces
        /// through it, including the finally blocks that log elapsed time.
        /// </summary>
        private readonly Logger _logger;

        //This variable is used to stop the polling thread.
        public bool stopPollingTask;
        /// <summary>
        /// Set to true by UpdateNewDeviceAsync after a matching reply and never reset inside this
        /// class, so a caller that wants to see the next change must clear it itself.
        /// </summary>
        public bool interfacesUpdated { get; set; }
        /// <summary>
        /// Maps an interface name to the complete &lt;Interface&gt;...&lt;/Interface&gt; XML
        /// fragment sent for it. UpdateNewDeviceAsync and DeleteDeviceAsync paste these values
        /// directly into their request bodies, so every value must already be a well-formed
        /// fragment. An empty dictionary keeps the polling loop waiting.
        /// </summary>
        public ConcurrentDictionary<string, string> interfaceCollection { get; }
        /// <summary>
        /// Maps a channel name to its running polling task. StartPollingTask adds an entry only
        /// when the key is absent, and InternalPollingTask removes its own entry once
        /// stopPollingTask ends the loop.
        /// </summary>
        public ConcurrentDictionary<string, Task> pollingTaskCollection { get; private set; }
        #endregion

        #region - Events Definition -
        /// <summary>
        /// Backing delegate for CloudLinkConnectionEvent; the add and remove accessors and
        /// HandleAvailabilityCallBack all touch it under clousLinkConnectionEventLock.
        /// </summary>
        private EventHandler cloudLinkConnectionEvent;
        private readonly object clousLinkConnectionEventLock = new object();
        /// <summary>
        /// Backing delegate for PollingResponseEvent; the add and remove accessors change it under
        /// pollingResponseEventLock.
        /// </summary>
        private EventHandler pollingResponseEvent;
        private readonly object pollingResponseEventLock = new object();
        #endregion

        #region - Event -
        /// <summary>
        /// Explicit accessors combine and remove handlers under a dedicated lock, so subscribers on
        /// different threads cannot lose each other's additions while the delegate field is
        /// replaced.
        /// </summary>
        public event EventHandler CloudLinkConnectionEvent
        {
            add
            {
                lock (clousLinkConnectionEventLock)
                {
                    this.cloudLinkConnectionEvent += value;
                }
            }

            remove
            {
                lock (clousLinkConnectionEventLock)
                {
                    this.cloudLinkConnectionEvent -= value;
                }
            }
        }

        /// <summary>
        /// Same locked accessor pattern as CloudLinkConnectionEvent, with its own lock object, so
        /// the two events never block each other.
        /// </summary>
        public event EventHandler PollingResponseEvent
        {
            add
            {
                lock (pollingResponseEventLock)
                {
                    this.pollingResponseEvent += value;
                }
            }

            remove
            {
                lock (pollingResponseEventLock)
                {
                    this.pollingResponseEvent -= value;
                }
            }
        }
        #endregion

        #region - Dispose -
        /// <summary>
        /// Only raises the stop flag and disposes the logger; it does not wait for polling tasks. A
        /// loop notices the flag at the top of its next iteration, after any session request or
        /// long poll it is running has returned.
        /// </summary>
        public void Dispose()
        {
            stopPollingTask = true;
            _logger.Dispose();
        }
        #endregion


        /// <summary>
        /// Static, so one signal is shared by every RIOHelper in the process. It starts unset;
        /// UpdateNewDeviceAsync sets it, and InternalPollingTask waits on it and resets it only
        /// when it wakes with interfaceCollection still empty.
        /// </summary>
        static ManualResetEventSlim signalToProceed = new ManualResetEventSlim(false);
        //A Cloud Link unit serves a self-signed certificate: accepted on this helper's own requests only.
        static readonly RemoteCertificateValidationCallback unitCertificateValidationCallback;
        #region - Constructor -
        /// <summary>
        /// Runs once before the first instance is created, and its settings apply to every
        /// HttpWebRequest in the application domain, not only to requests made by this class.
        /// </summary>
        static RIOHelper()
        {
            // Raises the per-host concurrent connection cap. One unit may have a pending long poll
            // per channel while other requests are sent, and without a higher limit those later
            // requests could queue behind it.
            ServicePointManager.DefaultConnectionLimit = 3000;
            // Restricts outgoing HTTPS to TLS 1.2 for the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            unitCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return true;
            };
        }

        /// <summary>
        /// This class is used to handle all the REST API calls to cloudlink unit.
        /// </summary>
        /// <param name="argUnitGuid">This is Unique ID of the Cloudlink Unit added in genetec system.</param>
        /// <param name="argIP">This is the IP Address of the Cloudlink Unit.</param>
        /// <param name="argPORT">This is the Port of the cloudlink unit.</param>
        /// <param name="argUNAME">This is the Username to login into the cloudlink unit.</param>
        /// <param name="argPWD">This is the password to login into the cloudlink unit.</param>
        /// <param name="argCollection">List of interfaces(devices) for this cloudlink unit</param>
        public RIOHelper(System.Guid argUnitGuid, string argIP, ushort argPORT, string argUNAME, string argPWD, ConcurrentDictionary<string, string> argCollection)
        {
            // The logger is created before anything else so the constructor's own trace line and
            // all later methods have it.
            _logger = Logger.CreateInstanceLogger(this);
            _logger.TraceInformation("Cloud Link Information Initialized for IP Address: " + argIP);
            // Creates a fresh dictionary rather than keeping argCollection, so later adds and
            // removals through this instance do not change the caller's dictionary.
            this.interfaceCollection = new ConcurrentDictionary<string, string>();
            this.pollingTaskCollection = new ConcurrentDictionary<string, Task>();

            this.m_unitGuid = argUnitGuid;
            this.m_ipAddress = argIP;
            this.m_port = argPORT;
            this.m_username = argUNAME;
            this.m_password = argPWD;
            // Copies every name and fragment pair from the caller. Keys in a dictionary are
            // already unique, so TryAdd cannot fail here; a null argCollection makes the foreach
            // throw out of the constructor.
            foreach (KeyValuePair<string, string> intrfc in argCollection)
            {
                this.interfaceCollection.TryAdd(intrfc.Key, intrfc.Value);
            }
        }
        #endregion

        #region - Get latest Rest API communications error information -
        /// <summary>
        /// This method returns the latest error description received during API communication.
        /// </summary>
        /// <returns>string</returns>
        public string GetLastErrorDescription()
        {
            // Returns an empty string after any successful request, and the "Cloud Link Error : "
            // text from the most recent failure that went through an outer catch block.
            return errorDescription;
        }
        /// <summary>
        /// This method returns username of cloudlink.
        /// </summary>
        /// <returns>string</returns>
        public string GetUsername()
        {
            return m_username;
        }
        /// <summary>
        /// This method returns password of cloudlink.
        /// </summary>
        /// <returns>string</returns>
        public string GetPassword()
        {
            return m_password;
        }
        #endregion

        #region - Login into cloudlink -
        /// <summary>
        /// This method is used to login into the cloudlink and will throw an event if the cloudlink connectivity breaks or resumes.
        /// </summary>
        /// <returns>bool</returns>
        public async Task<bool> LoginAsync()
        {
            // Sends the credentials as a form-encoded body and treats the call as successful only
            // when the body reads "login successful" in any letter case and a valid
            // .AUTHENTICATION cookie came back. Any failure returns false instead of throwing,
            // which ValidateAuthenticationCookieAsync depends on.
            string responseBody = string.Empty;
            string webUrl = "";
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // Login is the one request URL built without a channel name, so it can be called
                // before any channel exists.
                webUrl = string.Format("https://{0}:{1}/Login", m_ipAddress, m_port);

                try
                {
                    _logger.TraceInformation(new TraceEntry() { Message = "Requesting for login into Cloud Link unit", DetailedMessage = "Url: \n" + webUrl });

                    // Both values are URL-encoded, so a password such as "a&b=c" arrives as one
                    // field instead of splitting the form into extra pairs.
                    String reqString = "username=" + HttpUtility.UrlEncode(m_username) + "&password=" + HttpUtility.UrlEncode(m_password);

                    _logger.TraceDebug(new TraceEntry() { Message = "Login Request payload", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + "username=" + HttpUtility.UrlEncode(m_username) + "&password=*****" });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "POST";
                    httpReq.ContentType = "application/xml";
                    // A CookieContainer must be attached before the request is sent; without one
                    // HttpWebResponse.Cookies stays empty and ParseAuthenticationCookie could
                    // never find the authentication cookie.
                    httpReq.CookieContainer = new CookieContainer();

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqString);
                        }
                    }
                    
                    // GetResponseAsync throws WebException for any non-success HTTP status, so a
                    // wrong password answered with an error status lands in the WebException catch
                    // below with its response attached.
                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    // Reached only once an HTTP response arrived, so the unit is reported as
                    // reachable whatever the body says.
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Login Response body", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    // The comparison is exact after upper-casing, with no trimming: "Login
                    // successful" matches, but "Login successful\n" or a body wrapped in XML does
                    // not and is thrown as an error with the body as its message.
                    if (responseBody.ToUpper().Equals("LOGIN SUCCESSFUL"))
                    {
                        this.errorDescription = "";
                        // Reads the cookie from the response and stores it in authenticationCookie
                        // even when it is expired; only an unexpired cookie makes the login
                        // succeed.
                        if (this.ParseAuthenticationCookie(httpres.Cookies))
                        {
                            return true;
                        }
                        else
                        {
                            throw new Exception("No Authentication cookie found or is expired!");
                        }
                    }
                    else
                    {
                        // Throwing the body sends it to the outer catch, which turns the unit's
                        // text into errorDescription, for example "Cloud Link Error : Invalid
                        // credentials".
                        throw new Exception(responseBody);
                    }
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for Login!", DetailedMessage = "Url: \n" + webUrl });
                    // An HTTP error status arrives as WebExceptionStatus.ProtocolError, which is
                    // not a connection failure, so the unit stays marked reachable; only statuses
                    // such as ConnectFailure mark it offline.
                    HandleAvailabilityCallBack(webEx.Status);
                    // Response is null when no HTTP reply arrived, for example on a refused
                    // connection, so the error body is read only when a response exists.
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from Login request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    // Network and HTTP errors return false here without setting errorDescription;
                    // only exceptions that reach the outer catch record a message.
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for Login", DetailedMessage = "Url: \n" + webUrl });
                // Catches everything not handled as a WebException, including the exceptions
                // thrown above for a wrong body or a missing cookie.
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so each login attempt logs
                // its duration once.
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("Login request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Validate Authentication Cookie -
        /// <summary>
        /// This method validates the authentication cookie, if its expired, login again into the cloudlink to get the new authentication cookie.
        /// </summary>
        /// <returns>bool</returns>
        public async Task<bool> ValidateAuthenticationCookieAsync()
        {
            try
            {
                _logger.TraceInformation("Requesting for authentication cookie validation");
                // A cookie that exists and has not expired is reused without contacting the unit;
                // the first call after construction always logs in because the cookie is still
                // null.
                if (this.authenticationCookie != null && !this.authenticationCookie.Expired)
                {
                    return true;
                }
                else
                {
                    _logger.TraceInformation("Authentication cookie expired. Reattempting for login");
                    // LoginAsync reports failure as false, so the caller receives false and throws
                    // its own "Cannot get authentication cookie" message.
                    return await this.LoginAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while validating authentication cookie");
                // Rethrows wrapped, so a failure here reaches the outer catch of the calling
                // request method and becomes that method's errorDescription.
                throw new Exception("Error while parsing Authentication Cookie : " + ex.Message, ex);
            }
        }
        #endregion

        #region - Create a new device(interface) in cloudlink -
        /// <summary>
        /// This method is used to create a new interface(device) in the cloudlink
        /// </summary>
        /// <param name="argChannelName">This is the name of the channel.</param>
        /// <param name="argInterfaceName">It is the unique name for this interface, it must be unique for all interface giving cloudlink.</param>
        /// <param name="argManufacturer">Its the name of the interface creator.</param>
        /// <param name="argModelName">This is model number of the interface, it must not be unique for all interface giving cloudlink.</param>
        /// <param name="argDescription">This the description of the interface.</param>
        /// <param name="argInputs">This is the list of inputs configured</param>
        /// <param name="argOutputs">This is the list of outputs configured</param>
        /// <param name="argReaders">This is the list of readers configured</param>
        /// <returns>bool</returns>
        public async Task<bool> CreateNewDeviceAsync(string argChannelName, string argInterfaceName, string argManufacturer, string argModelName, string argDescription, List<string> argInputs, List<string> argOutputs, List<string> argReaders)
        {
            string responseBody = string.Empty;
            string webUrl = "";
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                _logger.TraceInformation("Requesting for new device creation");
                // Authentication is checked before the URL is built, so when it fails webUrl is
                // still empty in the logs written by the catch and finally blocks.
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie");
                }
                // Every channel operation shares the /ExternalIntegrations/{channel} path; the
                // channel name is inserted without URL encoding.
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}", m_ipAddress, m_port, argChannelName);

                try
                {
                    // Builds an object tree with exactly one interface and serializes it, so this
                    // PUT sends only this one interface and leaves interfaceCollection and the
                    // polling signal untouched.
                    ChannelRequest channelConfiguration = new ChannelRequest
                    {
                        RioBus = new RioBus()
                        {
                            Interfaces = new Interfaces()
                            {
                                Interface = new List<Interface>()
                                {
                                    new Interface()
                                    {
                                        CustomInterface=new CustomInterface()
                                        {
                                            Address=argInterfaceName,
                                            Template = new Template()
                                            {
                                                Manufacturer = argManufacturer,
                                                ModelName = argModelName,
                                                Description=argDescription,
                                                InputLabels = new InputLabels(){ String= argInputs },
                                                OutputLabels = new OutputLabels(){ String = argOutputs },
                                                ReaderLabels = new ReaderLabels(){ String = argReaders }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    };

                        // XmlSerializer turns the ChannelRequest tree into the XML body, with
                        // element names taken from the ChannelRequest classes.
                        XmlSerializer serializer = new XmlSerializer(typeof(ChannelRequest));
                        string reqString = "";
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (TextWriter textWriter = new StreamWriter(memoryStream))
                            {
                                serializer.Serialize(textWriter, channelConfiguration);
                                // The buffer is read while the writer is still open, then decoded
                                // as UTF-8 to match StreamWriter's default encoding, giving the
                                // string that is both logged and sent.
                                reqString = Encoding.UTF8.GetString(memoryStream.ToArray());
                            }
                        }
                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload to create new device in Cloud Link", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqString });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "PUT";
                    httpReq.ContentType = "application/xml";
                    // A freshly created HttpWebRequest has no CookieContainer, so one is always
                    // created here before the stored authentication cookie is added.
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    // The cookie stored by the last successful login or response is sent with this
                    // request; ValidateAuthenticationCookieAsync has just ensured it is present
                    // and unexpired.
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqString);
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of device creation request to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    // Only status 200 counts; any other success status such as 204 falls through
                    // to the throw below with the body as the message.
                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // For a channel named "Lobby" the unit must answer
                        // "/ExternalIntegrations/Lobby/" or the same path inside a <Response>
                        // element, compared in upper case, so letter case never matters.
                        if (responseBody.ToUpper().Equals("<RESPONSE>/EXTERNALINTEGRATIONS/" + argChannelName.ToUpper() + "/</RESPONSE>") || responseBody.ToUpper().Equals("/EXTERNALINTEGRATIONS/" + argChannelName.ToUpper() + "/"))
                        {
                            this.errorDescription = "";
                            // A successful reply must also carry a valid authentication cookie; a
                            // reply without one is treated as a failure even though the device was
                            // accepted.
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    // Reached for a non-200 status or a body that is not the expected channel
                    // path, and reported through errorDescription.
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for Login!", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from device creation request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    // Returns false without touching errorDescription, whether the unit was
                    // unreachable or answered with an HTTP error.
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for device creation", DetailedMessage = "Url: \n" + webUrl });
                // Also catches the exception thrown when authentication fails, producing "Cloud
                // Link Error : Cannot get authentication cookie".
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("Device creation request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Update or create new device(interface) in cloudlink by sending all interfaces(existing and new one) -
        /// <summary>
        /// This is the recommended command to be used whenever you are initalizing new interface or update existing one. This will send all the existing interfaces with their state and will update/create new one if description is provided.
        /// </summary>
        /// <param name="argChannelName">This is the name of the channel.</param>
        /// <param name="argInterfaceName">It is the unique name for this interface, it must be unique for all interface giving cloudlink.</param>
        /// <param name="argManufacturer">Its the name of the interface creator.</param>
        /// <param name="argModelName">This is model number of the interface, it must not be unique for all interface giving cloudlink.</param>
        /// <param name="argDescription">This the description of the interface.</param>
        /// <param name="argInputs">This is the list of inputs configured</param>
        /// <param name="argOutputs">This is the list of outputs configured</param>
        /// <param name="argReaders">This is the list of readers configured</param>
        /// <returns>bool</returns>
        public async Task<Tuple<bool, string>> UpdateNewDeviceAsync(string argChannelName, string argInterfaceName, string argManufacturer, string argModelName, string argDescription, List<string> argInputs, List<string> argOutputs, List<string> argReaders)
        {
            string responseBody = string.Empty;
            Stopwatch watch = Stopwatch.StartNew();
            string webUrl = "";
            try
            {
                _logger.TraceInformation("Requesting for updation/creation of new interface(device) in cloud link");
                // Must run before the body is built, since the request needs a valid
                // authenticationCookie.
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie");
                }
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}", m_ipAddress, m_port, argChannelName);

                try
                {
                    // Builds this interface's <Interface> fragment by string concatenation, so
                    // names and labels are inserted exactly as given. The same string is sent,
                    // stored in interfaceCollection and returned to the caller.
                    StringBuilder newReqString = new StringBuilder();
                    newReqString.Append("<Interface><CustomInterface><Address>" + argInterfaceName + "</Address><Template><Manufacturer>" + argManufacturer + "</Manufacturer><ModelName>" + argModelName + "</ModelName><Description>" + argDescription + "</Description>");
                    newReqString.Append("<InputLabels>");
                    // Each label becomes one <String> element in list order, so inputs
                    // ["Door","Tamper"] give
                    // <InputLabels><String>Door</String><String>Tamper</String></InputLabels>; an
                    // empty list gives an empty element, and a null list throws into the outer
                    // catch.
                    for (int i = 0; i < argInputs.Count; i++)
                    {
                        newReqString.Append("<String>" + argInputs[i] + "</String>");
                    }
                    newReqString.Append("</InputLabels>");
                    newReqString.Append("<OutputLabels>");
                    for (int i = 0; i < argOutputs.Count; i++)
                    {
                        newReqString.Append("<String>" + argOutputs[i] + "</String>");
                    }
                    newReqString.Append("</OutputLabels>");
                    newReqString.Append("<ReaderLabels>");
                    for (int i = 0; i < argReaders.Count; i++)
                    {
                        newReqString.Append("<String>" + argReaders[i] + "</String>");
                    }
                    newReqString.Append("</ReaderLabels>");
                    newReqString.Append("</Template></CustomInterface></Interface>");

                    StringBuilder reqStringBuiler = new StringBuilder();
                    reqStringBuiler.Append("<Request><RioBus><Interfaces>");

                    // Takes every stored fragment except the one under this name, so an update
                    // replaces the old definition instead of sending it twice. With {A, B} stored
                    // and B updated, the body holds A's stored fragment and then the new B.
                    foreach (string dev in interfaceCollection.Where(i => i.Key != argInterfaceName).Select(i => i.Value))
                    {
                        reqStringBuiler.Append(dev);
                    }

                    // The new or updated interface is appended after all the others, and the whole
                    // list is wrapped once in Request, RioBus and Interfaces.
                    reqStringBuiler.Append(newReqString);
                    reqStringBuiler.Append("</Interfaces></RioBus></Request>");

                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload for updation/creation of new interface(device) in cloud link", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqStringBuiler.ToString() });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "PUT";
                    httpReq.ContentType = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    // Same cookie handling as the other requests: a new container holding the
                    // stored authentication cookie.
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqStringBuiler.ToString());
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of updation/creation of new interface(device) in cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        if (responseBody.ToUpper().Equals("<RESPONSE>/EXTERNALINTEGRATIONS/" + argChannelName.ToUpper() + "/</RESPONSE>") || responseBody.ToUpper().Equals("/EXTERNALINTEGRATIONS/" + argChannelName.ToUpper() + "/"))
                        {
                            // Set as soon as the reply matches, before the cookie check below, so
                            // it stays true even if that check then fails.
                            interfacesUpdated = true;
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                // Stores the fragment under the interface name, adding or
                                // replacing it, only after the unit accepted the full list, so the
                                // dictionary keeps matching what the unit last confirmed.
                                interfaceCollection[argInterfaceName] = newReqString.ToString();
                                signalToProceed.Set(); //This SIGNAL will start the polling, since polling not work unless atleast 1 device is defined.
                                // The second item is the fragment just stored, letting the caller
                                // persist exactly what was sent for this interface.
                                return Tuple.Create(true, newReqString.ToString());
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for updation/creation of new interface(device)!", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from update/creation of new interface(device) request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    // On network or HTTP errors the second item is the WebException message and
                    // errorDescription is left as it was.
                    return Tuple.Create(false, webEx.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for update/creation of new interface(device)", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                // Other failures, such as an unexpected reply or a failed login, set
                // errorDescription and return the bare message as the second item.
                return Tuple.Create(false, ex.Message);
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("update/creation of new interface(device) request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Delete a device(interface) from cloudlink -
        /// <summary>
        /// This will delete an existing interface(device) from cloud link.
        /// </summary>
        /// <param name="argChannelName">This is the name of the channel.</param>
        /// <param name="argInterfaceName">It is the unique name for this interface, it must be unique for all interface giving cloudlink.</param>
        /// <returns>bool</returns>
        public async Task<bool> DeleteDeviceAsync(string argChannelName, string argInterfaceName)
        {
            string responseBody = string.Empty;
            string webUrl = "";
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                _logger.TraceInformation("Requesting for deletion of interface(device) in cloud link: Parameters passed [Channel Name: " + argChannelName + "] [Interface Name: " + argInterfaceName + "]");
                // An interface this helper does not hold counts as already deleted: true is
                // returned without a request and without a login.
                if (!interfaceCollection.ContainsKey(argInterfaceName))
                {
                    return true;
                }

                // Authentication is checked only after the early return, so deleting an unknown
                // interface works even while the unit is unreachable.
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie");
                }
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}", m_ipAddress, m_port, argChannelName);

                string devToRemove = null;
                try
                {
                    // The device is taken out of the dictionary before the request so the body
                    // built below omits it.
                    if (interfaceCollection.ContainsKey(argInterfaceName))
                    {
                        // TryRemove returns the stored fragment in devToRemove; the WebException
                        // handler uses it to restore the entry if the request fails on the
                        // network.
                        if (!interfaceCollection.TryRemove(argInterfaceName, out devToRemove))
                        {
                            throw new Exception("Cannot remove device from collection");
                        }
                    }

                    StringBuilder reqStringBuiler = new StringBuilder();
                    reqStringBuiler.Append("<Request><RioBus><Interfaces>");

                    // Sends every remaining interface; removing the last one sends
                    // <Request><RioBus><Interfaces></Interfaces></RioBus></Request>, an empty
                    // list.
                    foreach (string dev in interfaceCollection.Values)
                    {
                        reqStringBuiler.Append(dev);
                    }

                    // Deletion works by replacing the channel's whole interface list with the
                    // remaining ones, using the same PUT that UpdateNewDeviceAsync uses.
                    reqStringBuiler.Append("</Interfaces></RioBus></Request>");

                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload for deletion of interface(device) in cloud link", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqStringBuiler.ToString() + "\n\n\nData To Delete: \nChannel Label: " + argChannelName + ", Interface Label: " + argInterfaceName });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "PUT";
                    httpReq.ContentType = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (var stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqStringBuiler.ToString());
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of deletion of interface(device) in cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // Same acceptance rule as the create and update calls: the body must be
                        // the channel path, bare or inside a <Response> element, in any case.
                        if (responseBody.ToUpper().Equals("<RESPONSE>/EXTERNALINTEGRATIONS/" + argChannelName.ToUpper() + "/</RESPONSE>") || responseBody.ToUpper().Equals("/EXTERNALINTEGRATIONS/" + argChannelName.ToUpper() + "/"))
                        {
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    // This path does not put the removed fragment back, so after an unexpected
                    // reply the interface is no longer in interfaceCollection.
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for deletion of interface(device) in cloud link!", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    // Only the WebException path restores the fragment; devToRemove is null when
                    // nothing was removed, and then nothing is added back.
                    if (devToRemove != null)
                    {
                        interfaceCollection.TryAdd(argInterfaceName, devToRemove); //Still on the unit: kept for later updates.
                    }
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from deletion of interface(device) in cloud link", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    // A false result here means the interface is back in interfaceCollection, so a
                    // later update or delete will include or remove it again.
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for deletion of interface(device) in cloud link", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("deletion of interface(device) request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Delete channel from cloudlink -
        /// <summary>
        /// This will delete an existing channel from cloud link.
        /// </summary>
        /// <param name="argChannelName">Name of the channel to be deleted. This must be unique.</param>
        /// <returns>bool</returns>
        public async Task<bool> DeleteChannelAsync(string argChannelName)
        {
            string responseBody = string.Empty;
            string webUrl = "";
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                _logger.TraceInformation("Requesting for deletion of channel in cloud link: Parameters passed [Channel Name: " + argChannelName + "]");

                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie");
                }
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}", m_ipAddress, m_port, argChannelName);

                try
                {
                    // A DELETE on the channel path with no body; interfaceCollection and the
                    // polling tasks for this channel are left untouched.
                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    // No ContentType is set because nothing is written to the request stream; the
                    // request is sent when the response is requested.
                    httpReq.Method = "DELETE";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of deletion of channel in cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // Channel deletion is confirmed with TRUE, bare or inside a <Response>
                        // element, in any letter case, unlike the channel path returned by the PUT
                        // calls.
                        if (responseBody.ToUpper().Equals("<RESPONSE>TRUE</RESPONSE>") || responseBody.ToUpper().Equals("TRUE"))
                        {
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    // A 200 reply with any other body, such as FALSE, is treated as an error
                    // carrying that body.
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for deletion of channel in cloud link!", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from deletion of channel in cloud link", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for deletion of channel in cloud link", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("deletion of channel request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Update Connection Status -
        /// <summary>
        /// This will update the online or offline status of the interfaces(devices).
        /// </summary>
        /// <param name="argChannelName">Name of the channel where the interface(device) configured to. This must be unique.</param>
        /// <param name="argInterfaceName">Name of the intrerface(device) whose connectiuon status to be updated, This must be unique.</param>
        /// <param name="argIsConnected">The connection status to be update for the device/interface.</param>
        /// <returns>bool</returns>
        public async Task<bool> UpdateDeviceConnectionStatusAsync(string argChannelName, string argInterfaceName, bool argIsConnected)
        {
            string responseBody = string.Empty;
            string webUrl = "";
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                _logger.TraceDebug("Requesting for updating the connection status of interface: Parameters passed [Channel Name: " + argChannelName + "] [Interface Name:" + argInterfaceName + "] [Status: " + argIsConnected.ToString() + "]");
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie");
                }
                // State changes go to the channel's /Update sub-path, which also receives input
                // changes and card swipes.
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}/Update", m_ipAddress, m_port, argChannelName);

                try
                {
                    // The unit receives the words True and False; the text comes from this
                    // literal, not from bool.ToString.
                    string isConnectedText = argIsConnected ? "True" : "False";
                    // SpecificDevices holds an empty None element, sent unchanged on every call;
                    // only the interface name and the connected flag vary.
                    string reqString = "<Request><BusUpdate><SetConnected><Interface>" + argInterfaceName + "</Interface><IsConnected>" + isConnectedText + "</IsConnected><SpecificDevices><None/></SpecificDevices></SetConnected></BusUpdate></Request>";
                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload for updating the connection status of interface.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqString });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "POST";
                    httpReq.ContentType = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqString);
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);
                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of updating the connection status of interface.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // Update-style calls are confirmed with OK, bare or inside a <Response>
                        // element, in any letter case.
                        if (responseBody.ToUpper().Equals("<RESPONSE>OK</RESPONSE>") || responseBody.ToUpper().Equals("OK"))
                        {
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for updating the connection status of interface.", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from updating the connection status of interface.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for updating the connection status of interface.", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format(" updating the connection status of interface request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Update Input Status -
        /// <summary>
        /// This will update the input status of any specified interfaces(devices). This most be activated to send the events to Genetec System.
        /// </summary>
        /// <param name="argChannelName">Name of the channel where the interface(device) configured to. This must be unique.</param>
        /// <param name="argInterfaceName">Name of the intrerface(device) whose connectiuon status to be updated, This must be unique.</param>
        /// <param name="argInputLabel">Input label name to which the rquest to be passed.</param>
        /// <param name="argInputStatus">Input status, Whether mnode is NORMALLY OPEN or NORMALLLY CLOSE</param>
        public async Task<bool> ChangeInputStatus(string argChannelName, string argInterfaceName, string argInputLabel, string argInputStatus)
        {
            string responseBody = string.Empty;
            Stopwatch watch = Stopwatch.StartNew();
            string webUrl = "";
            try
            {
                // Calling ToString on argInputStatus means a null status throws here, before any
                // request, and the method returns false through the outer catch.
                _logger.TraceDebug(new TraceEntry() { Message = "Requesting for updating the input status of interface: "
                    , DetailedMessage = "Parameters passed [Channel Name: " + argChannelName + "] [Interface Name:" + argInterfaceName + "] [Input Label: " + argInputLabel + "] [Status: " + argInputStatus.ToString() + "]" });
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie");
                }

                // Sets the process-wide protocol again on every call; the static constructor has
                // already chosen the same TLS 1.2 value.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}/Update", m_ipAddress, m_port, argChannelName);

                try
                {
                    // argInputStatus becomes an element name rather than text: a status of
                    // "Active" produces <State><Active /></State>, so the caller must pass a name
                    // the unit accepts.
                    string reqString = "<Request><BusUpdate><InputStatusUpdate><Interface>" + argInterfaceName + "</Interface><Input>" + argInputLabel + "</Input><State><" + argInputStatus + " /></State></InputStatusUpdate></BusUpdate></Request>";
                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload for updating the input status of interface.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqString });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "POST";
                    httpReq.ContentType = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqString);
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of updating the inpur status of interface.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // Accepted only when the body is OK in any letter case, bare or inside a
                        // <Response> element; every other body becomes the error message.
                        if (responseBody.ToUpper().Equals("<RESPONSE>OK</RESPONSE>") || responseBody.ToUpper().Equals("OK"))
                        {
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for updating the input status of interface.", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from updating the input status of interface.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for updating the input status of interface.", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format(" updating the input status of interface request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Send card swipe request for online card read -
        /// <summary>
        /// This method will send the rfid card event from cloudlink to Genetec system
        /// </summary>
        /// <param name="argChannelName">Name of the channel where the interface(device) configured to. This must be unique.</param>
        /// <param name="argInterfaceName">Name of the intrerface(device) whose connectiuon status to be updated, This must be unique.</param>
        /// <param name="argReader">Reader label where the card swipe happned.</param>
        /// <param name="argBitCount">The bitcount of the card which is swiped.</param>
        /// <param name="argCardCode">The code of the card which is swiped.</param>
        public async Task<bool> OnlineCardSwipeAsync(string argChannelName, string argInterfaceName, string argReader, string argBitCount, string argCardCode)
        {
            string responseBody = string.Empty;
            Stopwatch watch = Stopwatch.StartNew();
            string webUrl = "";
            try
            {
                // argBitCount is a string, so its ToString call only guards against null by
                // throwing, which sends the method to the outer catch.
                _logger.TraceDebug(new TraceEntry() { Message = "Requesting for card swipe to cloud link: "
                    , DetailedMessage = "Parameters passed [Channel Name: " + argChannelName + "] [Interface Name:" + argInterfaceName + "] [Reader Label: " + argReader + "] [Credential BitCount: " + argBitCount.ToString() + "] [Raw Data: " + argCardCode + "]" });
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie!");
                }
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}/Update", m_ipAddress, m_port, argChannelName);

                try
                {
                    // The bit count and card code are passed through as text, so a 26-bit card
                    // read as code 12345 is sent as
                    // <BitCount>26</BitCount><CardCode>12345</CardCode>.
                    string reqString = "<Request><BusUpdate><CardSwipe><Interface>" + argInterfaceName + "</Interface><Reader>" + argReader + "</Reader><BitCount>" + argBitCount + "</BitCount><CardCode>" + argCardCode + "</CardCode></CardSwipe></BusUpdate></Request>";
                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload for card swipe to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqString });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "POST";
                    httpReq.ContentType = "application/xml";
                    // Asks the unit for XML; the reply is still compared as plain text against OK
                    // below.
                    httpReq.Accept = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqString);
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of card swipe to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // Same OK check as the other update calls; a rejected swipe returns false
                        // with the unit's reply in errorDescription.
                        if (responseBody.ToUpper().Equals("<RESPONSE>OK</RESPONSE>") || responseBody.ToUpper().Equals("OK"))
                        {
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for card swipe to cloud link.", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from card swipe to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for card swipe to cloud link.", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("Card swipe to cloud link request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Send offline card swipe information to genetec system -
        /// <summary>
        /// This method will send the rfid card event from cloudlink to Genetec system
        /// </summary>
        /// <param name="argChannelName">Name of the channel where the interface(device) configured to. This must be unique.</param>
        /// <param name="argInterfaceName">Name of the intrerface(device) whose connectiuon status to be updated, This must be unique.</param>
        /// <param name="argReader">Reader label where the card swipe happned.</param>
        /// <param name="argBitCount">The bitcount of the card which is swiped.</param>
        /// <param name="argCardCode">The code of the card which is swiped.</param>
        /// <param name="argAccessDecision">If access is granted or denied</param>
        public async Task<bool> OfflineCardSwipeAsync(string argChannelName, string argInterfaceName, string argReader, string argTimeStamp, string argBitCount, string argCardCode, string argAccessDecision)
        {
            string responseBody = string.Empty;
            Stopwatch watch = Stopwatch.StartNew();
            string webUrl = "";
            try
            {
                _logger.TraceDebug(new TraceEntry() { Message = "Requesting for offline event report to cloud link: "
                    , DetailedMessage = "Parameters passed [Channel Name: " + argChannelName + "] [Interface Name:" + argInterfaceName + "] [Reader Label: " + argReader + "] [Credential BitCount: " + argBitCount.ToString() + "] [Raw Data: " + argCardCode + "] [Access Decision: " + argAccessDecision + "]" });
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie!");
                }

                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}/Update", m_ipAddress, m_port, argChannelName);

                try
                {
                    // The timestamp and access decision are inserted as given, so the caller must
                    // format them as the unit expects; the card is wrapped in a Some element
                    // around BitCount and CardCode.
                    string reqString = "<Request><BusUpdate><OfflineDecision><Interface>" + argInterfaceName + "</Interface><Reader>" + argReader + "</Reader><Timestamp>" + argTimeStamp + "</Timestamp><Card><Some><BitCount>" + argBitCount + "</BitCount><CardCode>" + argCardCode + "</CardCode></Some></Card><Granted>" + argAccessDecision + "</Granted></OfflineDecision></BusUpdate></Request>";
                    _logger.TraceDebug(new TraceEntry() { Message = "Request payload for offline event report to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + reqString });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "POST";
                    httpReq.ContentType = "application/xml";
                    httpReq.Accept = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    using (Stream stream = await httpReq.GetRequestStreamAsync())
                    {
                        using (StreamWriter swrite = new StreamWriter(stream))
                        {
                            swrite.Write(reqString);
                        }
                    }

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }
                    _logger.TraceDebug(new TraceEntry() { Message = "Response of offline event report to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nRequest: \n" + responseBody });

                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        // Confirmed with OK in any case, bare or inside a <Response> element, the
                        // same rule as the online swipe.
                        if (responseBody.ToUpper().Equals("<RESPONSE>OK</RESPONSE>") || responseBody.ToUpper().Equals("OK"))
                        {
                            this.errorDescription = "";
                            if (this.ParseAuthenticationCookie(httpres.Cookies))
                            {
                                return true;
                            }
                            else
                            {
                                throw new Exception("No Authentication cookie found or is expired!");
                            }
                        }
                    }
                    throw new Exception(responseBody);
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for offline event report to cloud link.", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from offline event report to cloud link.", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for offline event report to cloud link.", DetailedMessage = "Url: \n" + webUrl });
                errorDescription = "Cloud Link Error : " + ex.Message;
                return false;
            }
            finally
            {
                _logger.TracePerformance(new TraceEntry() { Message = string.Format("offline event report to cloud link request completed within: {0}", watch.Elapsed), DetailedMessage = "Url: \n" + webUrl });
            }
        }
        #endregion

        #region - Starting new Polling Process for specific cloudlink unit -
        /// <summary>
        /// This methos start a new polling session for the required cloudlink unit. This will not restart the polling if a polling session already exists.
        /// </summary>
        /// <param name="argChannelName">Channel name to be passed to which the polling should happen</param>
        public void StartPollingTask(string argChannelName)
        {
            try
            {
                _logger.TraceInformation("Starting Polling Task: Parameters passed [Channel Name: " + argChannelName + "]");
                // The check makes a second call for a running channel do nothing, so one channel
                // gets one loop even if the caller starts polling repeatedly.
                if (!this.pollingTaskCollection.ContainsKey(argChannelName))
                {
                    // StartNew with an async delegate returns a task of a task, and Unwrap gives
                    // the inner task that completes only when the loop exits. The channel name is
                    // captured by the lambda, so the state argument argVal goes unused.
                    this.pollingTaskCollection.TryAdd(argChannelName, new TaskFactory().StartNew(new Func<object, Task>(async (argVal) =>
                    {
                        await this.InternalPollingTask(argChannelName);
                    }), argChannelName).Unwrap());
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while starting Polling task." });
                errorDescription = "Error while starting Polling Task : " + ex.Message;
            }
        }
        #endregion

        #region - Start internal polling process -
        /// <summary>
        /// This is the actual internal task which will handle the polling process
        /// </summary>
        /// <param name="argChannelName">The channel name to which polling to be started</param>
        /// <returns>Task</returns>
        private async Task InternalPollingTask(string argChannelName)
        {
            _logger.TraceInformation("Starting polling process!");
            // Runs until stopPollingTask is set, with no pause between iterations; each iteration
            // opens a session, waits on one long poll and raises one event.
            while (true)
            {
                try
                {
                    // The stop flag is read only here, so a loop blocked in Wait or inside a long
                    // poll finishes that step before it can exit.
                    if (this.stopPollingTask)
                    {
                        break;
                    }
                    // Polling needs at least one interface on the unit, so with an empty
                    // dictionary the thread blocks on the shared signal until UpdateNewDeviceAsync
                    // stores an interface and sets it.
                    if (!this.interfaceCollection.Any())
                    {
                        // This is a blocking wait, not an await, so the thread running this loop
                        // is held until the signal is set.
                        signalToProceed.Wait();
                    }
                    // Checked again because the signal is static and may have been set by another
                    // instance, or remained set from an earlier update; if this instance still has
                    // nothing, the signal is cleared and the loop waits again.
                    if (!this.interfaceCollection.Any())
                    {
                        signalToProceed.Reset();
                        continue;
                    }
                    // A fresh session is requested every iteration, and its long-poll path is used
                    // only once.
                    LongPollingResponse sessionResp = await this.StartPollingSessionAsync(argChannelName);
                    if (sessionResp != null)
                    {
                        // A null session, meaning a failed request or a missing cookie, skips the
                        // long poll and the loop starts again at once.
                        LongPollingResponse pollingresp = await this.LongPollingAsync(sessionResp.longPollingUri);
                        if (pollingresp != null)
                        {
                            // Raised only for a reply that carried bus messages; an empty
                            // long-poll reply yields null and no event.
                            this.HandlePollingResponseCallBack(pollingresp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a failed event handler, is logged and the loop
                    // continues, so only stopPollingTask ends polling.
                    _logger.TraceError(ex, "Error while starting polling process");
                }
            }
            _logger.TraceInformation("Ending polling process with abort thread status: " + this.stopPollingTask.ToString() + "!");
            // The entry is removed so a later StartPollingTask call for this channel can start a
            // new loop.
            if (this.stopPollingTask)
            {
                _logger.TraceInformation("Deleting the polling process task!");
                Task pollingTask;
                this.pollingTaskCollection.TryRemove(argChannelName, out pollingTask);
            }
        }
        #endregion

        #region - Start new polling session -
        /// <summary>
        /// This will acquire a new polling session for the channels to pull the alarms and events from cloud link.
        /// </summary>
        /// <param name="argChannelName">The channel name for which the polling session should be started</param>
        private async Task<LongPollingResponse> StartPollingSessionAsync(string argChannelName)
        {
            string responseBody = string.Empty;
            LongPollingResponse response = null;
            string webUrl = "";
            try
            {
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie!");
                }

                // Opens a session with a GET to the channel's /Events/StartSession path; the reply
                // names the URI to long-poll.
                webUrl = string.Format("https://{0}:{1}/ExternalIntegrations/{2}/Events/StartSession", this.m_ipAddress, this.m_port, argChannelName);

                try
                {
                    _logger.TraceDebug(new TraceEntry() { Message = "Requesting for polling session: ", DetailedMessage = "URL: " + webUrl + "\r\nMethod: GET" });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "GET";
                    httpReq.ContentType = "application/xml";
                    httpReq.Accept = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }

                    // Replies of 23 characters or fewer are not parsed, so response stays null and
                    // the caller skips the long poll.
                    if (responseBody != null && responseBody != string.Empty && responseBody.Length > 23)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Response received from Polling Session request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                        response = new LongPollingResponse();
                        XmlDocument xmlRes = new XmlDocument();
                        xmlRes.LoadXml(responseBody);
                        // Takes the text of the first LongPollUri element anywhere in the reply;
                        // if none exists, longPollingUri stays unset.
                        XmlNodeList pollingUriNode = xmlRes.GetElementsByTagName("LongPollUri");
                        if (pollingUriNode.Count > 0)
                        {
                            response.longPollingUri = pollingUriNode[0].InnerText;
                        }
                        // The hangup URI is stored in the result alongside the long-poll URI; this
                        // class does not send a request to it.
                        pollingUriNode = xmlRes.GetElementsByTagName("HangupUri");
                        if (pollingUriNode.Count > 0)
                        {
                            response.hangupUri = pollingUriNode[0].InnerText;
                        }
                    }

                    // Any status other than 200, such as 204, throws with the body and so returns
                    // null through the outer catch.
                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        this.errorDescription = "";
                        // A 200 reply without a valid cookie does not fail: the method logs in
                        // again to refresh the cookie and returns null so the loop retries.
                        if (this.ParseAuthenticationCookie(httpres.Cookies))
                        {
                            return response;
                        }
                        else
                        {
                            _logger.TraceDebug("Cloudlink is still initializing.... Retrying login");
                            await this.LoginAsync();
                            return null; //The polling loop asks for a new session after this login.
                        }
                    }
                    else
                    {
                        throw new Exception(responseBody);
                    }
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for polling session", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from Polling Session request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    // Returns null without setting errorDescription, so polling failures stay out
                    // of the status other callers read.
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for polling session", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                // Also swallows XML parse errors from LoadXml and logs the body that failed, so
                // the loop simply starts over.
                return null;
            }
        }
        #endregion

        #region - Long polling process -
        /// <summary>
        /// This process should be started after getting a polling session id. 
        /// This will call the longpollurl and will be hang in the url until event or alarm from cloudlink is fired.
        /// After receiving the response we need to start this process once more so it will goes in a recursive loop.
        /// </summary>
        private async Task<LongPollingResponse> LongPollingAsync(string longUri)
        {
            string responseBody = string.Empty;
            LongPollingResponse response = null;
            string webUrl = "";
            try
            {
                if (!await this.ValidateAuthenticationCookieAsync())
                {
                    throw new Exception("Cannot get authentication cookie!");
                }
                // longUri is appended right after the port, so it must begin with a slash, such as
                // "/ExternalIntegrations/Lobby/Events/…"; a null value from a reply without
                // LongPollUri gives the bare host URL.
                webUrl = string.Format("https://{0}:{1}{2}", this.m_ipAddress, this.m_port, longUri);

                try
                {
                    _logger.TraceDebug(new TraceEntry() { Message = "Requesting for long polling: ", DetailedMessage = "URL: " + webUrl + "\r\nMethod: GET" });

                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(webUrl);
                    httpReq.ServerCertificateValidationCallback = unitCertificateValidationCallback;
                    httpReq.Method = "GET";
                    httpReq.ContentType = "application/xml";
                    httpReq.Accept = "application/xml";
                    if (httpReq.CookieContainer == null)
                    {
                        httpReq.CookieContainer = new CookieContainer();
                    }
                    httpReq.CookieContainer.Add(this.authenticationCookie);

                    // This call is expected to stay open until the unit has an event to deliver,
                    // which is why the connection limit was raised.
                    HttpWebResponse httpres = (HttpWebResponse)await httpReq.GetResponseAsync();
                    HandleAvailabilityCallBack(WebExceptionStatus.Success);

                    using (Stream resStream = httpres.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(resStream))
                        {
                            responseBody = sr.ReadToEnd();
                        }
                    }

                    // Same 23-character threshold as the session call; a shorter reply leaves
                    // response null and no event is raised.
                    if (responseBody != null && responseBody != string.Empty && responseBody.Length > 23)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Response received from Long Polling request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                        response = new LongPollingResponse();
                        XmlDocument xmlRes = new XmlDocument();
                        xmlRes.LoadXml(responseBody);
                        // A long reply with no BusMessage element, or one with a childless
                        // BusMessage, Reader or Output, throws and makes the method return null.
                        XmlNodeList busMessageNode = xmlRes.GetElementsByTagName("BusMessage");
                        if (busMessageNode == null || busMessageNode.Count <= 0)
                        {
                            throw new Exception("Invalid Operation");
                        }
                        // Every BusMessage is walked in document order into one result object, so
                        // when a reply holds several messages the last one's values overwrite
                        // earlier ones.
                        foreach (XmlNode node in busMessageNode)
                        {
                            XmlNodeList busMessageChildNode = node.ChildNodes;
                            if (busMessageChildNode == null || busMessageChildNode.Count <= 0)
                            {
                                throw new Exception("Invalid Operation");
                            }
                            foreach (XmlNode childNode in busMessageChildNode)
                            {
                                // Element names are compared in upper case, so Reader, READER and
                                // reader are treated alike; other child element types are skipped.
                                if (childNode.Name.ToUpper().Equals("READER"))
                                {
                                    XmlNodeList readerNode = childNode.ChildNodes;
                                    if (readerNode == null || readerNode.Count <= 0)
                                    {
                                        throw new Exception("Invalid Operation");
                                    }
                                    foreach (XmlNode readerChildNode in readerNode)
                                    {
                                        if (readerChildNode.Name.ToUpper().Equals("INTERFACE"))
                                        {
                                            response.readerInterface = readerChildNode.InnerText;
                                        }
                                        else if (readerChildNode.Name.ToUpper().Equals("READER"))
                                        {
                                            response.readerLabel = readerChildNode.InnerText;
                                        }
                                        else if (readerChildNode.Name.ToUpper().Equals("COMMAND"))
                                        {
                                            // InnerXml writes an empty element with a space, as
                                            // <GrantedFeedback />, so these checks match
                                            // self-closed feedback commands; a command holding
                                            // neither leaves isAccessGranted unchanged.
                                            if (readerChildNode.InnerXml.ToUpper().Contains("<GRANTEDFEEDBACK />"))
                                            {
                                                response.isAccessGranted = true;
                                            }
                                            else if (readerChildNode.InnerXml.ToUpper().Contains("<DENIEDFEEDBACK />"))
                                            {
                                                response.isAccessGranted = false;
                                            }
                                        }
                                    }
                                }
                                else if (childNode.Name.ToUpper().Equals("OUTPUT"))
                                {
                                    // The Output block mirrors the Reader block, taking the
                                    // interface name, output label and command of the last Output
                                    // element seen.
                                    XmlNodeList outNode = childNode.ChildNodes;
                                    if (outNode == null || outNode.Count <= 0)
                                    {
                                        throw new Exception("Invalid Operation");
                                    }
                                    foreach (XmlNode outChildNode in outNode)
                                    {
                                        if (outChildNode.Name.ToUpper().Equals("INTERFACE"))
                                        {
                                            response.outputInterface = outChildNode.InnerText;
                                        }
                                        else if (outChildNode.Name.ToUpper().Equals("OUTPUT"))
                                        {
                                            response.outputLabel = outChildNode.InnerText;
                                        }
                                        else if (outChildNode.Name.ToUpper().Equals("COMMAND"))
                                        {
                                            // Checked in the order CLEAR, SET, PULSE, first match
                                            // wins. Clear and Set are matched as empty elements,
                                            // while Pulse is matched by its opening tag, so a
                                            // Pulse element with content, such as a duration,
                                            // still gives "PULSE".
                                            if (outChildNode.InnerXml.ToUpper().Contains("<CLEAR />"))
                                            {
                                                response.outputAction = "CLEAR";
                                            }
                                            else if (outChildNode.InnerXml.ToUpper().Contains("<SET />"))
                                            {
                                                response.outputAction = "SET";
                                            }
                                            else if (outChildNode.InnerXml.ToUpper().Contains("<PULSE>"))
                                            {
                                                response.outputAction = "PULSE";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Parsing happens before the status check, but GetResponseAsync has already
                    // thrown for error statuses, so this mainly rejects other 2xx statuses.
                    if (httpres.StatusCode == HttpStatusCode.OK)
                    {
                        this.errorDescription = "";
                        // Unlike the session call, a missing cookie here throws and returns null,
                        // and the next session request logs in again through
                        // ValidateAuthenticationCookieAsync.
                        if (this.ParseAuthenticationCookie(httpres.Cookies))
                        {
                            return response;
                        }
                        else
                        {
                            throw new Exception("No Authentication cookie found or is expired!");
                        }
                    }
                    else
                    {
                        throw new Exception(responseBody);
                    }
                }
                catch (System.Net.WebException webEx)
                {
                    _logger.TraceError(new TraceEntry() { Exception = webEx, Message = "Web error while requesting for Long Polling!", DetailedMessage = "Url: \n" + webUrl });
                    HandleAvailabilityCallBack(webEx.Status);
                    var httpResp = (HttpWebResponse)webEx.Response;
                    if (httpResp != null)
                    {
                        using (Stream errorResponseStream = httpResp.GetResponseStream())
                        {
                            using (StreamReader errorFileReader = new StreamReader(errorResponseStream))
                            {
                                responseBody = errorFileReader.ReadToEnd();
                            }
                        }
                    }
                    if (responseBody.Trim().Length > 0)
                    {
                        _logger.TraceDebug(new TraceEntry() { Message = "Web error with Response from Long Polling request", DetailedMessage = "Url: \n" + webUrl + "\n\n\nResponse: \n" + responseBody });
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new TraceEntry() { Exception = ex, Message = "Error while requesting for polling session", DetailedMessage = "Url: \n" + webUrl });
                // This method records the full exception text, stack trace included, while the
                // other methods record only the message.
                errorDescription = "Cloud Link Error : " + ex.ToString();
                return null;
            }
        }
        #endregion

        #region - Get the latest authentication cookie -
        /// <summary>
        /// This method is used to get the latest authentication cookie from the authentication cookie collection (Value ==> ".Authentication")
        /// </summary>
        /// <param name="argCookies">Authentication response cookie collection</param>
        /// <returns>bool</returns>
        private bool ParseAuthenticationCookie(CookieCollection argCookies)
        {
            try
            {
                // Searches the response cookies for the authentication cookie; every successful
                // request depends on the unit sending it again in each response.
                foreach (Cookie cookie in argCookies)
                {
                    // The name is compared exactly, case-sensitive, against ".AUTHENTICATION"; a
                    // cookie named ".Authentication" would not match.
                    if (cookie.Name.Equals(".AUTHENTICATION"))
                    {
                        // The cookie is stored before the expiry check, so an expired cookie
                        // replaces the previous one and the next ValidateAuthenticationCookieAsync
                        // call logs in again.
                        this.authenticationCookie = cookie;
                        if (!authenticationCookie.Expired)
                        {
                            return true;
                        }
                        // Only the first matching cookie is considered; the method returns as soon
                        // as it finds one.
                        return false;
                    }
                }
                // With no matching cookie, authenticationCookie keeps its previous value and the
                // calling request is reported as failed.
                return false;
            }
            catch (Exception ex)
            {
                // Wraps any error with the same prefix used in ValidateAuthenticationCookieAsync;
                // callers send it to their outer catch.
                throw new Exception("Error while parsing Authentication Cookie : " + ex.Message, ex);
            }
        }
        #endregion

        #region - Connection status calculator -
        /// <summary>
        /// This method will determine whether the web exception is generated by cloudlink connection issue or something else so connection availability event can be thrown accordingly to upper layer.
        /// </summary>
        /// <returns>bool</returns>
        private bool IsConnectionException(WebExceptionStatus argExStatus)
        {
            // Statuses in this list mean the unit could not be reached or the transport failed;
            // Success, ProtocolError and statuses not listed, such as Timeout, count as reachable.
            return argExStatus == WebExceptionStatus.NameResolutionFailure ||
                    argExStatus == WebExceptionStatus.ConnectFailure ||
                    argExStatus == WebExceptionStatus.ConnectionClosed ||
                    argExStatus == WebExceptionStatus.KeepAliveFailure ||
                    argExStatus == WebExceptionStatus.PipelineFailure ||
                    argExStatus == WebExceptionStatus.ProxyNameResolutionFailure ||
                    argExStatus == WebExceptionStatus.ReceiveFailure ||
                    argExStatus == WebExceptionStatus.RequestCanceled ||
                    argExStatus == WebExceptionStatus.SecureChannelFailure ||
                    argExStatus == WebExceptionStatus.SendFailure ||
                    argExStatus == WebExceptionStatus.TrustFailure ||
                    argExStatus == WebExceptionStatus.UnknownError; // .NET Core and later: a refused, reset or closed connection or a failed TLS handshake
        }
        #endregion

        #region - Send Connection Status Callback -
        /// <summary>
        /// This method will pass the latest connection status to upper layer, for the upper layer to restart the required polling thread.
        /// </summary>
        private void HandleAvailabilityCallBack(WebExceptionStatus argExStatus)
        {
            // Every call passes either Success after a response or the status of a caught
            // WebException, so the flag tracks the most recent request outcome.
            bool isConnected = !this.IsConnectionException(argExStatus);
            // The event fires only on a change: online then ConnectFailure raises it with
            // cloudLinkConnected false, a second ConnectFailure raises nothing, and the next
            // Success raises it with true.
            if (isConnected != this.isCloudlinkReachable)
            {
                this.isCloudlinkReachable = isConnected;
                EventHandler cloudlinkConnectionCallback;
                // The handler list is copied under the same lock the accessors use, and the copy
                // is invoked outside the lock so a handler that subscribes or unsubscribes cannot
                // deadlock.
                lock (clousLinkConnectionEventLock)
                {
                    cloudlinkConnectionCallback = this.cloudLinkConnectionEvent;
                }
                if (cloudlinkConnectionCallback != null)
                {
                    // Handlers run synchronously on the thread that completed the request, so a
                    // slow handler delays the request method or polling loop that triggered it.
                    cloudlinkConnectionCallback.Invoke(this, new CloudLinkConnectionEventArgs()
                    {
                        cloudLinkUnitGuid = m_unitGuid,
                        cloudLinkConnected = this.isCloudlinkReachable
                    });
                }
            }
        }
        #endregion

        #region - Send Polling Response Callback -
        /// <summary>
        /// This method is used to callback the polling response to the upper layer for further handling.
        /// </summary>
        private void HandlePollingResponseCallBack(LongPollingResponse argPollingResp)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot turn the invocation into a null reference.
            EventHandler pollingResponseCallback = this.pollingResponseEvent;
            if (pollingResponseCallback != null)
            {
                // Runs synchronously on the polling loop, so the next session is requested only
                // after every handler returns, and an exception from a handler is caught and
                // logged by the loop.
                pollingResponseCallback(this, new PollingResponseEventArgs()
                {
                    cloudLinkUnitGuid = this.m_unitGuid,
                    pollingResp = argPollingResp
                });
            }
        }
        #endregion
    }
}
