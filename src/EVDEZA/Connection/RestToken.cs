using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using System.Linq;
using System.Text;

namespace EVDEZA.Connection
{
    [Serializable]
    public class RestToken : MarshalByRefObject
    {
        private bool multiThreaded = false;

        public FlushLocker flushLocker = new FlushLocker();
        public SylaRio.InterProcessComm.IInterProcessConnection interProcessConnection = null;

        private bool responseContentCompressed = false;

        private bool responseClosed = false;

        private bool firstChunkSended = false;
        private bool chunkingContentTransfertActivated = false;
        
        private bool isPriroVexToken = false;

        // Nom du canal local : "local"
        public static string OperationChannelLocal
        {
            get { return "local"; }
        }

        // -------------------------------------------
        // Méthodes statiques
        // -------------------------------------------

        // Permet de convertir un dictionnaire des Headers Http en flux XML
        public static string GetHeaderDictionaryXml(Dictionary<string, string> headersDictionary)
        {
            // Returns null for a null or empty dictionary, and callers turn that into an empty
            // string. The output has the form <HttpHeaders><HttpHeader Name=".."
            // Value=".."/>...</HttpHeaders>.
            string requestHeadersXml = null;
            if (headersDictionary != null && headersDictionary.Count > 0)
            {
                MemoryStream xmlStream = new MemoryStream();
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.OmitXmlDeclaration = true;
                xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
                // With an ASCII writer, characters outside ASCII are written as numeric character
                // references, so the ASCII decode below loses nothing.
                xmlSettings.Encoding = Encoding.ASCII;
                xmlSettings.Indent = false;

                XmlWriter xmlWriter = XmlWriter.Create(xmlStream, xmlSettings);
                xmlWriter.WriteStartElement("HttpHeaders");
                foreach (string headerName in headersDictionary.Keys)
                {
                    xmlWriter.WriteStartElement("HttpHeader");
                    xmlWriter.WriteAttributeString("Name", headerName);
                    xmlWriter.WriteAttributeString("Value", headersDictionary[headerName]);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                requestHeadersXml = Encoding.ASCII.GetString(xmlStream.ToArray());
                xmlStream.Close();
                xmlStream.Dispose();
            }
            return requestHeadersXml;
        }
        
        // --------------------------------------------------------
        // Méthodes & Définitions  : PUBLIC

        public bool ResponseContentCompressed
        {
            get { return responseContentCompressed; }
            set
            {
                responseContentCompressed = value;
                // Only the header is set here. The gzip compression itself is done at flush, and
                // ResponseContentSize still reports the uncompressed length.
                if (responseHeaders.ContainsKey("Content-Encoding"))
                {
                    responseHeaders.Remove("Content-Encoding");
                }
                if (responseContentCompressed)
                {
                    responseHeaders.Add("Content-Encoding", "gzip");
                }
            }
        }

        // Permet de savoir si le client accepte le chunking
        // NOTE: 2 raisons de ne pas faire de chunking :
        // (1) Si le contenu à transmettre est connu en amont (Mauvaise performances si envoyé par bloc)
        // (2) Si le client est un client Recette autre qu'un navigateur
        public bool ChunkingContentTransfertActivated
        {
            get
            {
                return chunkingContentTransfertActivated;
            }
        }

        // Retourne True si le RestToken est issut d'un PriroVex request.
        public bool IsPriroVexToken
        {
            get { return isPriroVexToken; }
        }

        // Cette propriété retourne la partie XML de la requête qui provient du Http POST variable
        // ActionParam BUT un PriroVex request.
        // La requête actionParam provient Juste après la ligne de Header :
        // POST /App4D4WinService/ROH/operation=Schema1 HTTP/1.1
        // Host: 192.168.99.1
        // ActionParam: <APPLICATION name="MyApp" assembly="MyAssembly.dll" type="Schema1" config="MyApp">MyAssembly.dll</APPLICATION>
        //-------------------------------------------------
        // Exemple de retour :
        // <APPLICATION name="MyApp" assembly="MyAssembly.dll" type="Schema1" config="MyApp">MyAssembly.dll</APPLICATION>
        public string PriroVexActionParamName
        {
            get { return priroVexActionParamName; }
        }

        public string PriroVexActionParamAssembly
        {
            get { return priroVexActionParamAssembly; }
        }

        public string PriroVexActionParam
        {
            get { return priroVexActionParam; }
        }

        public string PriroVexActionParamType
        {
            get { return priroVexActionParamType; }
        }

        public string PriroVexActionParamConfig
        {
            get { return priroVexActionParamConfig; }
        }

        public string PriroVexActionParamClientVersion
        {
            get { return priroVexActionParamClientVersion; }
        }

        // Cette propriété retourne True si la requête est authentifiée
        public bool Authenticated
        {
            get { return authenticated; }
        }

        // Cette propriété retourne le nom de l'utilisateur authentifié si
        // Authenticated égal True
        public string AuthenticatedUserName
        {
            get { return authenticatedUserName; }
        }

        // Cette propriété retourne le nom du peer qui a émit la requête
        // s'il était un PriroVex, sinon elle retourne une chaîne vide
        public string PeerName
        {
            get { return peerName; }
        }

        // Cette propriété retourne l'adresse IP du peer qui a émit la requête
        // s'il était un PriroVex, sinon elle retourne une chaîne vide
        public string PeerIp
        {
            get { return peerIp; }
        }

        // Cette propriété retourne le port du peer qui a émit la requête
        // s'il était un PriroVex, sinon elle retourne une chaîne vide
        public string PeerPort
        {
            get { return peerPort; }
        }

        // Cette propriété retourne True si le Channel de sauvegarde/lecture est
        // "local". Cela sous entend que la l'accesseur OperationCurrentChannel
        // est également égal à "local"
        public bool IsOperationChannelLocal
        {
            get { return (OperationCurrentChannel.ToLower() == OperationChannelLocal.ToLower()); }
        }
        // /o:operationHWND : Permet d'ouvrir le parent qu'une image
        private int operationHWND = 0;
        public int OperationHWND
        {
            get { return operationHWND; }
        }

        private string operationAssembly = String.Empty;
        public string OperationAssembly
        {
            get { return operationAssembly; }
        }

        private IntPtr operationAssemblyCallback = IntPtr.Zero; // Qualificatif pour la communication Application Assembly -> Application Host
        public IntPtr OperationAssemblyCallback
        {
            get { return operationAssemblyCallback; }
        }

        private string operationBody = String.Empty;
        public string OperationBody
        {
            get { return operationBody; }
        }

        // Cette propriété retourne le nom du Channel pour le canal de
        // sauvegarde/lecture actuell du D4.
        private string operationCurrentChannel = String.Empty;
        public string OperationCurrentChannel
        {
            get { return operationCurrentChannel; }
        }

        // Cette propriété retourne le nom du Channel pour relocaliser des processus sur d'autres machines
        private string operationRequestChannel = String.Empty;
        public string OperationRequestChannel
        {
            get { return operationRequestChannel; }
        }

        // Cette propriété retourne le nom du SessionName pour le canal de
        // sauvegarde/lecture actuell du D4.
        private string operationSessionName = String.Empty;
        public string OperationSessionName
        {
            get
            {

                return operationSessionName;
            }
            set
            {
                operationSessionName = value;
            }
        }

        // Cette propriété retourne la chaîne de caractère correspondant au
        // nom de type du tuple : {Type}*{Nom}. Par exemple, pour la requête :
        // GET ROH/operation=Schema1*MyTable HTTP/1.1
        // La propriété retournera "Schema1".
        private string operationType = String.Empty;
        public string OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }

        // Cette propriété retourne la chaîne de caractère correspondant au
        // nom de type du tuple : {Type}*{Nom}. Par exemple, pour la requête :
        // GET ROH/operation=Schema1*MyTable HTTP/1.1
        // La propriété retournera "MyTable".
        private string operationName = String.Empty;
        public string OperationName
        {
            get { return operationName; }
            set { operationName = value; }
        }

        // Cette propriété retourne la chaîne de caractère correspondant
        // aux paramètres de l'opération. Par exemple pour la requête :
        // GET ROH/operation=Schema1*MyTable*MyId HTTP/1.1
        // Cette propriété retournera {"MyId"}
        private List<string> operationParams = new List<string>();
        public string[] OperationParams
        {
            get
            {
                return operationParams.ToArray();
            }
            set
            {
                // The list is cleared before AddRange, so a null array leaves it empty and then
                // throws.
                operationParams.Clear();
                operationParams.AddRange(value);
            }
        }

        public bool ContainsOperationParams(string test)
        {
            return operationParams.Contains(test);
        }

        // Cette propriété retourne la chaîne de caractère correspondant au
        // nom du buffer à utiliser pour le nom de pays pour la langue locale
        // dans le cas où il existe un buffer pour chaque langue.
        // Par exemple pour la requête :
        // GET ROH/en-US/operation=Schema1*MyTable HTTP/1.1
        // Cette propriété retournera "en-US"
        private string operationContentName = String.Empty;
        public string OperationContentName
        {
            get { return operationContentName; }
        }

        // Cette propriété retourne l'index de la page à utiliser pour une navigation, par exemple
        // utilisé pour les services REST
        private int operationPageIndex = 0;
        public int OperationPageIndex
        {
            get { return operationPageIndex; }
        }
        private bool operationPageIndexUsed = false;
        public bool OperationPageIndexUsed
        {
            get { return operationPageIndexUsed; }
        }
        // Cette propriété retourne la version du client. Cela vient de la requête :
        // POST /App4D4WinService/ROH/operation=Schema1 HTTP/1.1
        // Host: 192.168.99.1
        // ActionParam: <APPLICATION name="MyApp" assembly="MyAssembly.dll" type="Schema1" config="MyApp">MyAssembly.dll</APPLICATION>
        // Exemple de retour :
        // 1.0.0.0
        private string clientVersion = String.Empty;
        public string ClientVersion
        {
            get { return clientVersion; }
        }

        // Cette propriété retourne la version du client installé correspondant au
        // type passé en opération.La requête actionParam provient Juste après la ligne de Header :
        // POST /App4D4WinService/ROH/operation=Schema1 HTTP/1.1
        // Host: 192.168.99.1
        // ActionParam: <APPLICATION name="MyApp" assembly="MyAssembly.dll" type="Schema1" config="MyApp">MyAssembly.dll</APPLICATION>
        // Exemple de retour :
        // 1.0.0.0
        public string OperationClientVersion
        {
            get { return OperationType + ClientVersion; }
        }

        // Cette propriété retourne la chaîne de caractère correspondant au
        // fichier "uploader" lors de l'exécusion d'une méthode POST pour
        // charger un fichier sur le serveur.
        private string requestUploadFile = String.Empty;
        public string RequestUploadFile
        {
            get { return requestUploadFile; }
        }

        // Cette propriété retourne le contenu du fichier "uploader"
        private byte[] requestUploadData = null;
        public byte[] RequestUploadData
        {
            get { return requestUploadData; }
        }

        // Cette méthode retourne la valeur correspondant à l'entête de
        // requête passé en paramètres
        public string RequestHeader(string header)
        {
            string result = string.Empty;
            // Request header keys are stored upper-case, so the lookup is case-insensitive.
            if (requestHeaders != null && header != null && requestHeaders.ContainsKey(header.ToUpper()))
            {
                result = requestHeaders[header.ToUpper()];
            }
            return result;
        }
        
        // Cette propriété retourne la chaîne de caractère correspondant
        // à l'url interne de la requête.
        // Exemple avec l'url donnée au PriroVex :
        // http://192.168.99.1:4444/ROH/operation=Schema1
        // le résultat sera :
        // /ROH
        // ATTENTION : 
        // - L'url doit être sous la racine de l'host!
        // - C'est donc le RemoteObjectsHost (avec un nom de SessionName différent,
        // dans la config D4_Config.xml)
        private string requestUrl = String.Empty;
        public string RequestUrl
        {
            get { return requestUrl; }
        }

        // Cette propriété retourne la chaîne de caractère correspondant
        // à l'url d'appel totale :
        // RequestUrlFull = "http://" + (Entête : Host) + RequestUrl
        public string RequestUrlFull
        {
            get
            {
                string urlHost = RequestHeader("Host");
                string urlRequestFull = "http://" + urlHost + RequestUrl;
                return urlRequestFull;                
            }
        }


        // Cette propriété retourne la chaîne de caractère correspondant
        // aux arguments d'url (GET) de la requête.
        // Exemple avec l'url donnée au PriroVex :
        // http://192.168.99.1:4444/ROH/operation=Schema1
        // le résultat sera :
        // operation=Schema1
        private string requestArgs = String.Empty;
        public string RequestArgs
        {
            get { return requestArgs; }
        }

        // Cette propriété retourne la chaîne de caractère correspondant
        // au corps (POST) de la requête.
        private string requestBody = String.Empty;
        public string RequestBody
        {
            get { return requestBody; }
        }

        // Cette propriété retourne la chaîne de caractère correspondant
        // à la méthode de la requête : GET ou POST
        public string RequestType
        {
            get
            {
                // This depends only on the body. A POST with an empty body is reported as GET.
                if (string.IsNullOrEmpty(requestBody))
                {
                    return "GET";
                }
                else
                {
                    return "POST";
                }
            }
        }


        // Cette propriété retourne la liste des entêtes disponibles pour la
        // réponse. Par défaut cette proprié contient les entêtes :
        // "Content-Length", "Content-type"
        public string[] ResponseHeadersKeys
        {
            get
            {
                string[] headerKeys = new string[responseHeaders.Count];
                responseHeaders.Keys.CopyTo(headerKeys, 0);
                return headerKeys;
            }
        }


        // Cette méthode permet d'ajouter une entête à la réponse.
        // Noter que l'entête "Content-type" n'est pas modifié par
        // cette méthode à la différence de ResponseContentType
        public void SetResponseHeaders(string key, string value)
        {
            // Keys are case-sensitive. ResponseContentType uses "Content-type", so setting
            // "Content-Type" here adds a second entry.
            if (responseHeaders.ContainsKey(key) == false)
            {
                responseHeaders.Add(key, value);
            }
            else
            {
                responseHeaders[key] = value;
            }
        }

        // Cette méthode permet de récupérer la valeur d'une entête
        // spécifique de la réponse
        public string GetResponseHeaders(string key)
        {
            string value = null;
            if (responseHeaders.ContainsKey(key))
            {
                value = responseHeaders[key];
            }
            return value;
        }

        // Cette méthode retourne le contenu de la réponse
        private byte[] responseContent = null;
        public byte[] ResponseContent
        {
            get { return responseContent; }
        }

        // Cette propriété retourne le type de contenu de la réponse
        private string responseContentType = String.Empty;
        public string ResponseContentType
        {
            get { return responseContentType; }
            set
            {
                responseContentType = value;
                if (responseHeaders.ContainsKey("Content-type"))
                {
                    responseHeaders.Remove("Content-type");
                }
                responseHeaders.Add("Content-type", responseContentType);
            }
        }

        // Cette propriété retourne la taille du contenu transmis.
        public int ResponseContentSize
        {
            get
            {
                int contentSize = 0;
                if (this.ResponseContent != null) contentSize = this.ResponseContent.Length;
                return contentSize;
            }
        }

        // Cette propriété retournele status de la réponse.
        private int responseStatusCode = 200;
        public int ResponseStatusCode
        {
            get { return responseStatusCode; }
            set { responseStatusCode = value; }
        }

        // --------------------------------------------------------
        // Méthodes & Définitions  : PRIVATE

        private string priroVexActionParamName = String.Empty;

        private string priroVexActionParamAssembly = String.Empty;

        private string priroVexActionParam = String.Empty;

        private string priroVexActionParamType = String.Empty;

        private string priroVexActionParamConfig = String.Empty;

        private string priroVexActionParamClientVersion = String.Empty;

        private bool authenticated = false;

        private string authenticatedUserName = String.Empty;

        private string peerName = String.Empty;

        private string peerIp = String.Empty;

        private string peerPort = String.Empty;

        // Entêtes HTTP de la requête
        private Dictionary<string, string> requestHeaders = new Dictionary<string, string>();

        // Entêtes HTTP de la réponse

        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();

        /// <summary>
        /// A null lease keeps the remoted object alive for as long as its application domain
        /// exists.
        /// </summary>
        public override object InitializeLifetimeService()
        {
           return null;
        }

        public RestToken()
        {

        }

        // Constructeur
        // NOTE: Ce constructeur est utilisé pour remplir un RestToken depuis une URL
        public RestToken(string url, string body)
	    {
            Init(url, body);
	    }


        // constructeur specifique pour le rest
        public RestToken(RestToken restToken) : this(restToken, false, false)
        {
        }

        /// <summary>
        /// Only request data, authentication and the response content type and status are copied.
        /// Other response headers, chunking state and the closed flag start fresh. The response
        /// content array is shared by reference.
        /// </summary>
        public RestToken(RestToken restToken, bool doInit, bool multiThreaded)
        {
            this.authenticated = restToken.Authenticated;
            this.authenticatedUserName = restToken.AuthenticatedUserName;
            this.isPriroVexToken = restToken.IsPriroVexToken;
            this.priroVexActionParam = restToken.PriroVexActionParam;
            this.priroVexActionParamAssembly = restToken.PriroVexActionParamAssembly;
            this.priroVexActionParamConfig = restToken.PriroVexActionParamConfig;
            this.priroVexActionParamType = restToken.PriroVexActionParamType;
            this.priroVexActionParamName = restToken.PriroVexActionParamName;
            this.priroVexActionParamClientVersion = restToken.PriroVexActionParamClientVersion;
            this.clientVersion = restToken.ClientVersion;
            this.requestHeaders = new Dictionary<string, string>(restToken.requestHeaders);
            this.operationBody = restToken.OperationBody;
            this.operationContentName = restToken.OperationContentName;
            this.operationCurrentChannel = restToken.OperationCurrentChannel;
            this.operationName = restToken.OperationName;
            this.operationPageIndex = restToken.OperationPageIndex;
            this.operationPageIndexUsed = restToken.OperationPageIndexUsed;
            // Init reads the parameters from the request again, so they are copied only without it.
            this.operationParams = doInit ? new List<string>() : new List<string>(restToken.OperationParams);
            this.operationRequestChannel = restToken.OperationRequestChannel;
            this.operationSessionName = restToken.OperationSessionName;
            this.operationType = restToken.OperationType;
            this.peerIp = restToken.PeerIp;
            this.peerName = restToken.PeerName;
            this.peerPort = restToken.PeerPort;
            this.requestArgs = restToken.RequestArgs;
            this.requestBody = restToken.RequestBody;
            this.requestUrl = restToken.RequestUrl;
            this.responseContent = restToken.ResponseContent;
            // The property is used rather than the field so that the Content-type header is added
            // as well.
            this.ResponseContentType = restToken.ResponseContentType;
            this.responseStatusCode = restToken.ResponseStatusCode;
            // Session and type are already copied, so Init keeps them. An OPERATION parameter can
            // still replace the type.
            if (doInit) Init();
            // A multi-threaded copy writes to the source's connection under the source's lock.
            // Without this, the copy has its own lock and no connection.
            if (multiThreaded)
            {
                this.multiThreaded = true;
                this.flushLocker = restToken.flushLocker;
                this.interProcessConnection = restToken.interProcessConnection;
            }
        }


        public RestToken(Uri uri)
        {
            Init(uri);
        }

        public RestToken(Uri uri, string defaultTypeName, string sessionName)
        {
            // These are set before Init so that it keeps them. Init fills session and type only
            // when they are empty.
            this.operationType = defaultTypeName;
            this.operationSessionName = sessionName;
            Init(uri);
            // The key is stored upper-case so that RequestHeader("Host") and RequestUrlFull find
            // it. It is added after Init, so the header dump from the marker request does not
            // include it.
            this.requestHeaders.Add("HOST", uri.DnsSafeHost);
        }

        public RestToken(HttpContext httpContext)
        {
            Init(httpContext);
        }

        public void RemoveUploadedFile()
        {
            // Deletes only the timestamp folder created by SetUploadFile, with everything in it.
            // The per-name parent folder stays.
            if(!string.IsNullOrEmpty(this.requestUploadFile))
            {
                // remove the directory that the file is in
                Directory.Delete(Path.GetDirectoryName(this.requestUploadFile), true);
            }
        }

        // Constructeur
        // NOTE: Ce constructeur est utilisé pour remplir un RestToken depuis
        // un requête HTTP POST d'un PriroVex contenant un flux XML décrivant
        // les paramètres Http.
        // Le paramètre convertRequestToUnicode est utilisé pour timer 
        // une requête non encodé en unicode
        public RestToken(string priroVexXmlMessage, byte[] requestBodyOctetStream, bool convertRequestToUnicode)
        {
            Init(priroVexXmlMessage, convertRequestToUnicode);           
            // Upload parsing needs the headers read by Init, which include the multipart
            // Content-Type.
            InitUpload(requestBodyOctetStream);
        }


        // Constructeur
        // NOTE: Ce constructeur est utilisé pour remplir un RestToken depuis
        // un requête HTTP POST d'un PriroVex contenant un flux XML décrivant
        // les paramètres Http.
        // Le paramètre convertRequestToUnicode est utilisé pour timer 
        // une requête non encodé en unicode
        public RestToken(string priroVexXmlMessage, bool convertRequestToUnicode)
        {
            Init(priroVexXmlMessage, convertRequestToUnicode);
        }
        
        /// <summary>
        /// Splits binaryData at each full occurrence of binaryPattern, which must hold at least one
        /// byte because index 0 is read for the first data byte. Empty fragments are never added,
        /// which happens when the pattern starts the data or two patterns are adjacent. For
        /// "ab--cd--" with "--" the result is {"ab","cd"}, or {"ab--","cd--"} when keepPattern is
        /// true.
        /// </summary>
        public List<byte[]> BinarySplit(byte[] binaryData, byte[] binaryPattern, bool keepPattern)
        {
            List<byte[]> result = new List<byte[]>();

            int index = 0;
            List<byte> fragment = new List<byte>();
            foreach (byte data in binaryData)
            {
                fragment.Add(data);

                // process next byte as part of the pattern
                if (binaryPattern[index] == data)
                {
                    index++;
                    if (index >= binaryPattern.Length)
                    {
                        index = 0;
                        // When the pattern is not kept, its bytes are the last ones of the
                        // fragment, because every byte was added before the match was checked.
                        if (!keepPattern) fragment.RemoveRange(fragment.Count - binaryPattern.Length, binaryPattern.Length);
                        if (fragment.Count > 0)
                        {
                            result.Add(fragment.ToArray());
                            fragment.Clear();
                        }
                    }
                }
                else
                {
                    // reset the counter
                    index = 0;
                }
            }
            // collect remainder
            if (fragment.Count > 0)
            {
                result.Add(fragment.ToArray());
            }
            return result;
        }

        private void InitUpload(byte[] requestBodyOctetStream)
        {
            string contenttype = RequestHeader("CONTENT-TYPE");

            if (!string.IsNullOrEmpty(contenttype) && contenttype.StartsWith("multipart/form-data;") && contenttype.Contains("boundary=") && requestBodyOctetStream != null)
            {
                // the boundary is created by the browser, so it is read from the content type header.
                string[] header = contenttype.Split(new string[] { "boundary=" }, StringSplitOptions.None);
                if (header.Length == 2)
                {
                    /*POST /App4D4WinService/MyApp/operation=MyWpfAppClientWindow HTTP/1.1
                     * Host: 10.8.1.23:33333
                     * Connection: keep-alive
                     * Content-Length: 114487
                     * Content-Type: multipart/form-data; boundary=AaB03x
                     * 
                     * Content-Type: multipart/form-data; boundary=AaB03x--AaB03x
                     * Content-Disposition: form-data; name="Filename"
                     * 
                     * IMAGE_0202.BMP
                     * --AaB03x
                     * Content-Disposition: form-data; name="Upload"
                     * 
                     * Submit Query
                     * --AaB03x
                     * Content-Disposition: form-data; name="Filedata"; filename="IMAGE_0202.BMP"
                     * Content-Type: image/bmp
                     *
                     *  BMP  6ò  6(  ğÿ
                     * öç×ÎÀË  */
                    
                    string boundaryAny = "--" + header[1];
                    byte[] boundaryAnyBytes = Encoding.ASCII.GetBytes(boundaryAny);

                    // Splitting on "--" + boundary leaves one part per form field. The closing
                    // part ("--" plus the line end) has no "name=" and is skipped below.
                    List<byte[]> data = BinarySplit(requestBodyOctetStream, boundaryAnyBytes, false);
                    string name = string.Empty;
                    string filename = string.Empty;
                    List<byte> filedata = new List<byte>();

                    byte[] headersplit = Encoding.ASCII.GetBytes("\r\n\r\n");                  
                    foreach (byte[] upload in data)
                    {
                        // The pattern is kept so that a blank line inside the file bytes is
                        // rebuilt unchanged when the pieces are joined again. contentsplit[0] is
                        // the part header including its blank line.
                        List<byte[]> contentsplit = BinarySplit(upload, headersplit, true);
                        string contentdispositionandtype = Encoding.UTF8.GetString(contentsplit[0]);
                        if (contentdispositionandtype.Contains("name="))
                        {
                            // "filename=" also contains "name=", so the field name is taken from
                            // the piece after the first "name=", up to its first quote. For
                            // example, `name="Filedata"; filename="x"` gives "Filedata".
                            string n = contentdispositionandtype.Split(new string[] { "name=" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "\"" }, StringSplitOptions.RemoveEmptyEntries)[0];

                            switch (n)
                            {
                                case "Filename":
                                    // Only the last path segment of the sent name is kept as the
                                    // stored file name.
                                    filename = Path.GetFileName(Encoding.UTF8.GetString(contentsplit[1]).TrimEnd(new char[] { '\n', '\r' }));
                                    break;
                                case "Upload":
                                    string uploadvalue = Encoding.UTF8.GetString(contentsplit[1]).TrimEnd(new char[] { '\n', '\r' });
                                    break;
                                case "Filedata":
                                    // Every "Filedata" part is appended to the same buffer. The
                                    // last "Filename" part gives the name.
                                    contentsplit.RemoveAt(0);
                                    foreach (byte[] split in contentsplit)
                                    {
                                        filedata.AddRange(split);
                                    }
                                    // the line break before the next boundary belongs to the boundary
                                    if (filedata.Count >= 2 && filedata[filedata.Count - 2] == '\r' && filedata[filedata.Count - 1] == '\n')
                                        filedata.RemoveRange(filedata.Count - 2, 2);
                                    break;
                            }
                        }
                    }

                    // Nothing is stored when no "Filename" part was sent, because SetUploadFile
                    // ignores an empty name.
                    SetUploadFile(filename, filedata.ToArray());
                }
            }
        }

        /// <summary>
        /// Stores fileData under UploadDirectory\&lt;name with dots as
        /// underscores&gt;\&lt;timestamp&gt;\&lt;name&gt;. For example, "a.b.txt" goes to
        /// "a_b_txt\&lt;timestamp&gt;\a.b.txt". UploadDirectory is concatenated directly, so it
        /// must end with a separator. An empty name writes nothing and leaves RequestUploadData
        /// null.
        /// </summary>
        public void SetUploadFile(string fileName, byte[] fileData)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // create a directory based on the index amount
                DateTime current = DateTime.Now;
                // The timestamp has no zero padding and has the form
                // Year_Month_Day-Hour_Minute_Second_Millisecond. Two uploads of the same name in
                // the same millisecond share a folder, and the second write overwrites the first.
                string currenttimestamp = current.Year + "_" + current.Month + "_" + current.Day + "-" + current.Hour + "_" + current.Minute + "_" + current.Second + "_" + current.Millisecond;
                string directory = HostInfos.UploadDirectory + fileName.Replace('.', '_') + "\\" + currenttimestamp + "\\";
                string filePath = directory + fileName;
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(filePath, fileData);
                this.requestUploadData = fileData;
                this.requestUploadFile = filePath;
            }
        }

        /// <summary>
        /// Builds the XML that the PriroVex constructor parses back. UrlArgs is left empty, so the
        /// receiving side takes the operation from the Body element.
        /// </summary>
        public string ConvertToXmlMessage(Encoding xmlEncoding)
        {
            // Création d'un buffer XML pour exploiter le RestToken
            StringWriter stringWriter = new StringWriter();
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Encoding = xmlEncoding;
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings);

            // Définition du noeud XML racine
            xmlWriter.WriteStartElement("Message");

            // Création du noeud XML de description du serveur
            xmlWriter.WriteStartElement("Connection");
            xmlWriter.WriteStartElement("Peer");
            xmlWriter.WriteElementString("Name", this.PeerName);
            xmlWriter.WriteElementString("Ip", this.PeerIp);
            xmlWriter.WriteElementString("Port", this.PeerPort);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            // Création du noeud XML de description http
            xmlWriter.WriteStartElement("Http");
            // XML : Http/Headers
            xmlWriter.WriteStartElement("Headers");
            // Header names are written as stored, which is upper-case for tokens parsed from a
            // PriroVex message.
            foreach (string key in this.requestHeaders.Keys)
            {
                xmlWriter.WriteStartElement("Header");
                xmlWriter.WriteElementString("Name", key);
                xmlWriter.WriteElementString("Value", this.requestHeaders[key]);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();

            // Création du noeud XML de description Request
            xmlWriter.WriteStartElement("Request");

            xmlWriter.WriteElementString("RootVirtualUrl", String.Empty);
            xmlWriter.WriteElementString("ActionParam", this.GetActionParamXml(xmlEncoding));
            xmlWriter.WriteElementString("Url", this.RequestUrl);
            xmlWriter.WriteElementString("UrlArgs", String.Empty);

            // The inner string has the form "operation=Type*Name&dddd0=p0&...&page=N". Parameter
            // values are url-encoded, and then the whole string is url-encoded again. With type
            // Schema1, name MyTable and parameter MyId the result is
            // "request=operation%3dSchema1*MyTable%26dddd0%3dMyId".
            string xmlRequestBody = "operation=" + HttpUtility.UrlPathEncode(this.OperationType + "*" + this.OperationName);
            int paramIndex = 0;
            string paramSeparator = "&";

            if (this.OperationParams.Length > 0)
            {
                foreach (string param in this.OperationParams)
                {
                    xmlRequestBody += paramSeparator + "dddd" + paramIndex + "=" + HttpUtility.UrlEncode(param);
                    paramIndex++;
                }
            }
            
            if(this.OperationPageIndexUsed)
            {
                xmlRequestBody += paramSeparator + "page=" + OperationPageIndex;
            }

            xmlRequestBody = "request=" + HttpUtility.UrlEncode(xmlRequestBody);

            xmlWriter.WriteElementString("Body", xmlRequestBody);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            xmlWriter.Close();
            return stringWriter.ToString();
        }

        /// <summary>
        /// Reads the message written by ConvertToXmlMessage. "node" remembers the current section
        /// (Connection, Headers or Request) and "name" the last other element. Each text node is
        /// routed by both, so "Name" means the peer name under Connection and a header name under
        /// Headers.
        /// </summary>
        private void Init(string priroVexXmlMessage, bool convertRequestToUnicode)
        {
            // On marque le token comme provenant d'un PriroVex
            isPriroVexToken = true;

            // Alimentation des propriétés du RestToken depuis le flux XML passé en paramètre
            string url = String.Empty;
            string urlArgs = String.Empty;
            string body = String.Empty;
            string tempPath = String.Empty;
            Dictionary<string, string> headers = new Dictionary<string, string>();

            StringReader stringReader = null;
            XmlReader xmlReader = null;
            try
            {
                string node = String.Empty;
                string name = String.Empty;
                string headerName = String.Empty;
                string headerValue = String.Empty;

                stringReader = new StringReader(priroVexXmlMessage);
                // A DOCTYPE throws with DtdProcessing.Prohibit. Like any other error, it ends
                // reading silently in the catch below.
                XmlTextReader xmlTextReader = new XmlTextReader(stringReader);
                xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlTextReader.XmlResolver = null;
                xmlReader = xmlTextReader;

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            case "Connection":
                                node = xmlReader.Name;
                                break;
                            case "Headers":
                                node = xmlReader.Name;
                                break;
                            case "Request":
                                node = xmlReader.Name;
                                break;
                            default:
                                name = xmlReader.Name;
                                break;
                        }
                    }
                    else if (xmlReader.NodeType == XmlNodeType.Text)
                    {
                        if (node == "Connection")
                        {
                            switch (name)
                            {
                                case "Name":
                                    peerName = xmlReader.Value;
                                    break;
                                case "Ip":
                                    peerIp = xmlReader.Value;
                                    break;
                                case "Port":
                                    peerPort = xmlReader.Value;
                                    break;
                            }
                        }
                        else
                            if (node == "Headers")
                            {
                                switch (name)
                                {
                                    case "Name":
                                        headerName = xmlReader.Value;
                                        break;
                                    case "Value":
                                        headerValue = xmlReader.Value;
                                        break;
                                }
                                // A header is added once both its name and its value have been
                                // read. An empty element produces no text node, so a header with
                                // an empty name or value is never added.
                                if (!string.IsNullOrEmpty(headerName) && !string.IsNullOrEmpty(headerValue))
                                {
                                    // Keys are stored upper-case, which RequestHeader relies on. A
                                    // duplicate header name throws here.
                                    headers.Add(headerName.ToUpper(), headerValue);
                                    headerName = string.Empty;
                                    headerValue = string.Empty;
                                }
                            }
                            else
                                if (node == "Request")
                                {
                                    switch (name)
                                    {
                                        case "ActionParam":
                                            // XmlReader returns the unescaped text, so the
                                            // ActionParam markup escaped by WriteElementString
                                            // comes back as an XML string.
                                            AppliActionParam(xmlReader.Value);
                                            break;
                                        case "Url":
                                            url = xmlReader.Value;
                                            break;
                                        case "UrlArgs":
                                            urlArgs = xmlReader.Value;
                                            break;
                                        case "Body":
                                            body = xmlReader.Value;
                                            break;
                                    }
                                }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (xmlReader != null)
                {
                    xmlReader.Close();
                }
                if (stringReader != null)
                {
                    stringReader.Close();
                    stringReader.Dispose();
                }
            }
            // Only the arguments and the body are re-decoded. The URL and the headers are kept as
            // read.
            if (convertRequestToUnicode)
            {
                urlArgs = DecodeUnicodeRepresentationOnePass(urlArgs);
                body = DecodeUnicodeRepresentationOnePass(body);
            }
            // These assignments run after the try block, so whatever was read before an error is
            // still applied, and Init() still runs.
            requestHeaders = headers;
            requestUrl = url;
            requestArgs = urlArgs;
            requestBody = body;
            Init();
        }

        private void Init(HttpContext httpContext)
        {
            if (httpContext != null)
            {
                // Only the path, query and form are taken. Request headers stay empty for this
                // source.
                requestUrl = httpContext.Request.Url.AbsolutePath;
                requestArgs = httpContext.Request.Url.Query.Trim();
                // The form collection's ToString gives the url-encoded "key=value&..." text.
                requestBody = httpContext.Request.Form.ToString();
                Init();
            }
        }

        private void Init(Uri uri)
        {
            if (uri != null)
            {
                requestUrl = uri.AbsolutePath;
                requestArgs = uri.Query.Trim();
                requestBody = String.Empty;
                Init();
            }
        }

        private void Init(string url, string body)
        {
            if (url == null)
            {
                url = String.Empty;
            }
            if (body == null)
            {
                body = String.Empty;
            }
            // An empty URL skips Init(), so not even the default Content-type header is set. A
            // relative URL throws in the Uri constructor.
            if (!string.IsNullOrEmpty(url))
            {
                Uri uri = new Uri(url);
                requestUrl = uri.AbsolutePath;
                requestArgs = uri.Query.Trim();
                requestBody = body;
                if (string.IsNullOrEmpty(body))
                {
                    requestBody = body;
                }
                Init();
            }
        }

        private void Init()
        {
            if (requestBody == null)
            {
                requestBody = String.Empty;
            }

            // Définiton du type de la réponse par défaut
            this.ResponseContentType = "text/xml; charset=UTF-8";


            // Définition des paramètres en fonction du contenu des paramètres d'entrées
            string url = requestUrl;
            // The leading '?' of Uri.Query is removed so that the first pair starts with its key.
            string urlArgs = requestArgs.Trim().TrimStart('?');

            // Décomposition de l'URL afin de déterminer les paramètres de
            // localisation et d'appel
            string[] parts = url.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            // A last path segment that contains a dot is taken as the content name and removed
            // from the segments. For example, "/TestHost/contenu.html" gives content
            // "contenu.html" and segments {"TestHost"}.
            if (parts.Length > 0 && parts[parts.Length - 1].Contains("."))
            {
                this.operationContentName = parts[parts.Length - 1];
                // Replace removes every occurrence of the content name in the URL text, not only
                // the last segment.
                url = url.Replace(this.operationContentName, String.Empty);
                string[] tempParts = parts;
                parts = new string[parts.Length - 1];
                for (int partIndex = 0; partIndex < parts.Length; partIndex++)
                {
                    parts[partIndex] = tempParts[partIndex];
                }
            }



            // The segment count decides which segments are the session and which the channel. Five
            // segments give session [2] and channel [3]. Four give channel [2]. Three give session
            // [0] and channel [1]. Two or one give session [0] with channel "local". The session
            // is only filled when still empty, so a session set by a constructor or by the
            // ActionParam "config" attribute wins.
            if (parts.Length == 5)
            {
                if (string.IsNullOrEmpty(this.operationSessionName))
                    this.operationSessionName = parts[2];
                this.operationRequestChannel = parts[3];
            }
            else
                if (parts.Length == 4)
                {
                    this.operationRequestChannel = parts[2];
                }
                else
                    if (parts.Length == 3)
                    {
                        // Es-ce une requête locale ?

                        if (url.Contains("://"))
                        {
                            // For an absolute URL the first segment is the scheme ("http:"), so
                            // [1] is taken as the session.
                            if (string.IsNullOrEmpty(this.operationSessionName))
                                this.operationSessionName = parts[1];
                            this.operationRequestChannel = RestToken.OperationChannelLocal;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(this.operationSessionName))
                                this.operationSessionName = parts[0];
                            this.operationRequestChannel = parts[1];
                        }
                    }
                    else
                        if (parts.Length == 2)
                        {
                            if (string.IsNullOrEmpty(this.operationSessionName))
                                this.operationSessionName = parts[0];
                            this.operationRequestChannel = RestToken.OperationChannelLocal;
                        }
                        else
                            if (parts.Length == 1)
                            {
                                // With a single segment the type comes from the ActionParam "type"
                                // attribute, and otherwise from the application default.
                                if (string.IsNullOrEmpty(this.operationSessionName))
                                    this.operationSessionName = parts[0];
                                this.operationRequestChannel = RestToken.OperationChannelLocal;
                                if (!string.IsNullOrEmpty(this.PriroVexActionParamType))
                                {
                                    this.operationType = this.PriroVexActionParamType;
                                }
                                else
                                    // type par défaut dans le host.config
                                    if ((D4Application.Instance != null) && !string.IsNullOrEmpty(D4Application.Instance.DefaultApplicationType))
                                    {
                                        this.operationType = D4Application.Instance.DefaultApplicationType;
                                    }
                            }

            // The marker is matched case-insensitively in the body, the path or the arguments.
            // When it is found, the response becomes the request headers as XML and parsing stops
            // here. Type, name and parameters are then not read, and OperationCurrentChannel is
            // not updated from the request channel.
            if (requestBody.ToUpperInvariant().Contains("APPLICATIONSERVERURLREQUESTHEADERS") ||
                url.ToUpperInvariant().Contains("APPLICATIONSERVERURLREQUESTHEADERS") || urlArgs.ToUpperInvariant().Contains("APPLICATIONSERVERURLREQUESTHEADERS"))
            {
                // GetHeaderDictionaryXml returns null when there are no request headers, so the
                // response is then empty.
                string headerRequestContent = this.GetHeaderRequestDictionaryXml() ?? string.Empty;
                this.responseContent = System.Text.Encoding.UTF8.GetBytes(headerRequestContent);
                return;
            }
            // Récupération du type d'opération dans le nom de fichier
            if (parts.Length >= 1)
            {
                if (string.IsNullOrEmpty(this.operationType))
                {
                    // If no type is set yet, the last remaining segment cut at '?' is used, so
                    // "/TestHost" gives type "TestHost".
                    this.operationType = parts[parts.Length - 1].Split('?')[0];
                }

                string requestData = string.Empty;
                if (!String.IsNullOrEmpty(requestBody) && requestBody.Contains("request="))
                {
                    // Split returns every piece, so index 1 is only the text between the first
                    // "request=" and any second one. ConvertToXmlMessage url-encodes the inner
                    // string, which turns its '=' into %3d, so a body it wrote contains the marker
                    // only once.
                    string requestParams = requestBody.Split(new string[] { "request=" }, StringSplitOptions.None)[1];

                    requestData = HttpUtility.UrlDecode(requestParams);
                }
                else
                {
                    // Without "request=", the URL arguments carry the operation, and any body is
                    // kept unchanged as OperationBody.
                    requestData = urlArgs;

                    if (!string.IsNullOrEmpty(requestBody))
                    {
                        operationBody = requestBody;
                    }
                }



                // uniquement contenu, exemple : GET http://192.168.99.1:5555/TestHost/contenu.html
                if (requestData.Contains("content=") && !requestData.Contains("operation="))
                {
                    // All text after "content=" is taken, including any later "&key=value" pairs,
                    // then url-decoded. For example, "content=page.html" gives "page.html".
                    string[] operationparameters = requestData.Split(new string[] { "content=" }, StringSplitOptions.RemoveEmptyEntries);
                    operationContentName = HttpUtility.UrlDecode(operationparameters[0]);
                }
                else
                {
                    string[] binding = requestData.Split(new char[] { '&', '?' });

                    // http://192.168.99.1:5555/TestHost/operation=Schema1*MySchema
                    // le premier parametre de binding est vide car dans ce cas il n'y avait pas de & en premier char
                    // http://192.168.99.1:5555/TestHost/operation=Schema1*MySchema&assembly=Any.exe

                    foreach (string bind in binding)
                    {
                        try
                        {
                            // on vire ici les param vide car exemple http://localhost:5555/TestHost/operation=Schema1*MySchema&
                            // provoque un énième 
                            string[] query = bind.Split(new char[] { '=' });
                            
                            // Only pieces with exactly one '=' are used. An empty piece (for
                            // example after a trailing '&') or a value with an unencoded '=' is
                            // skipped.
                            if (query.Length == 2)
                            {
                                // on vérifie serré les donnée d'entrée ...
                                string param = query[0].Trim().ToUpperInvariant();
                                // Values are url-decoded here a second time, after the whole
                                // request string was decoded once above. This matches the two
                                // encoding layers written by ConvertToXmlMessage.
                                string paramValue = System.Web.HttpUtility.UrlDecode(query[1]);

                                switch (param)
                                {
                                    case "CONTENT":
                                        this.operationContentName = paramValue;
                                        break;
                                    case "OPERATION":
                                        this.operationName = paramValue;
                                        // The OPERATION value overrides any type taken earlier
                                        // from the path or from ActionParam. '*' is the separator
                                        // when present; otherwise "dddd" is used as the separator.
                                        if (operationName.Contains("*") || operationName.Contains("dddd"))
                                        {
                                            // :Définition de la table à utilisée
                                            string[] operationValues = null;
                                            if (operationName.Contains("*"))
                                            {
                                                operationValues = operationName.Split('*');
                                            }
                                            else
                                            {
                                                operationValues = operationName.Split(new string[] { "dddd" }, StringSplitOptions.RemoveEmptyEntries);
                                            }

                                            // With two values the result is type and name, so
                                            // "Schema1*MyTable" gives type "Schema1" and name
                                            // "MyTable". Any count other than two or three leaves
                                            // operationName as the whole raw value and keeps the
                                            // type already set. Empty values are kept, so
                                            // "Schema1*" gives an empty name.
                                            if (operationValues.Length == 2)
                                            {
                                                this.operationType = operationValues[0];
                                                this.operationName = operationValues[1];
                                            }
                                            else if (operationValues.Length == 3)
                                            {
                                                // With three values the result is channel, type and
                                                // name, so "Schema1*MyTable*MyId" gives channel
                                                // "Schema1", type "MyTable" and name "MyId".
                                                this.operationRequestChannel = operationValues[0];
                                                this.operationType = operationValues[1];
                                                this.operationName = operationValues[2];
                                            }

                                        }
                                        break;
                                    case "PAGE":
                                        this.operationPageIndexUsed = true;
                                        // A non-numeric or out-of-range value throws here. The
                                        // catch below drops the rest of this pair only, and the
                                        // other pairs are still read.
                                        this.operationPageIndex = Convert.ToInt32(paramValue);
                                        break;
                                    case "ASSEMBLY":
                                        // ".exe" is appended unless the name already ends with it
                                        // in any case. "Tool" becomes "Tool.exe", and "Tool.dll"
                                        // becomes "Tool.dll.exe".
                                        this.operationAssembly = paramValue;

                                        // off pour les mono fichier ...
                                        if (!this.operationAssembly.ToUpper().EndsWith(".EXE"))
                                            this.operationAssembly += ".exe";

                                        break;
                                    case "ASSEMBLYCALLBACK":
                                        // The value is parsed as a 32-bit integer and then wrapped
                                        // in an IntPtr.
                                        this.operationAssemblyCallback = new IntPtr(Convert.ToInt32(paramValue));
                                        break;
                                    case "HWND":
                                        operationHWND = Convert.ToInt32(paramValue);
                                        break;
                                    default:
                                        // Keys that are not recognised are ignored, and only their
                                        // values are kept, in the order they appear. The "dddd0",
                                        // "dddd1" names written by ConvertToXmlMessage therefore
                                        // matter only for their order.
                                        this.operationParams.Add(paramValue);
                                        break;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }



            }
            // The current channel starts equal to the request channel. Only MoveToNextChannel
            // later switches it to "local".
            this.operationCurrentChannel = this.operationRequestChannel;
        }

        private HttpContext CreateHttpContext(string urlRequest, string urlRequestArgs, string requestBody, Dictionary<string, string> requestHeaders)
        {

            HttpContext httpContext = null;
            try
            {
                EVDEZA.Connection.PriroVex.PriroVexWorkerRequest httpSrv = new EVDEZA.Connection.PriroVex.PriroVexWorkerRequest(urlRequest, urlRequestArgs, requestBody, requestHeaders);
                httpContext = new HttpContext(httpSrv);
                // Any failure while building the context returns null.
                httpContext.Response.StatusCode = 200;
            }
            catch (System.Exception)
            {
            }
            return httpContext;
        }


        // this is the server content transfer side
       
        public void SetServerConnection(SylaRio.InterProcessComm.IInterProcessConnection interProcessConnection)
        {
            // Only the first connection is kept, and later calls are ignored.
            if(this.interProcessConnection == null)
            {
                this.interProcessConnection = interProcessConnection;
            }
        }

        /// <summary>
        /// In chunked mode the first flush sends the full frame and later flushes send content
        /// only. An empty or null content ends the response. Without chunking, one full frame is
        /// sent and later flushes write nothing. The content is dropped even when nothing was
        /// written, for example when there is no connection or the response is closed.
        /// </summary>
        private void FlushResponseUnlocked()
        {

            // write everything
            if (this.interProcessConnection != null && !responseClosed)
            {
                if (ChunkingContentTransfertActivated)
                {
                    // so i need to send the header and the first buffer
                    List<byte[]> response = FormatInterProcessRequestResponse(firstChunkSended);
                    this.interProcessConnection.WriteBytes(response);
                    this.firstChunkSended = true;

                    // close content transfert
                    if (this.ResponseContent == null || this.ResponseContent.Length == 0)
                    {
                        this.responseClosed = true;
                    }
                }
                else
                {
                    List<byte[]> response = FormatInterProcessRequestResponse(false);
                    this.interProcessConnection.WriteBytes(response);
                    this.responseClosed = true;
                }
            }

            // clear response as we have written it
            this.responseContent = null;
        }

        /// <summary>
        /// Multi-threaded tokens flush inside SetResponseContent under the shared lock, so this
        /// call does nothing for them.
        /// </summary>
        public void FlushResponse()
        {
            // flushing response messages just calls response content 
            if (!multiThreaded)
            {
                lock (flushLocker)
                {
                    FlushResponseUnlocked();
                }
            }
        }

        /// <summary>
        /// The frame is a list of byte arrays. It holds the status, the response headers XML
        /// (UTF-8), the content type (UTF-8) and then the content. contentOnly keeps only the
        /// content entry.
        /// </summary>
        private List<byte[]> FormatInterProcessRequestResponse(bool contentOnly)
        {

            List<byte[]> response = new List<byte[]>();

            // Config.status
            byte[] statusBytes;
            if (!contentOnly)
            {
                // BitConverter uses the machine byte order, so the status is 4 bytes in
                // little-endian order on x86 and x64.
                statusBytes = BitConverter.GetBytes(this.ResponseStatusCode);
                response.Add(statusBytes);
            }

            // Config.headers
            if (!contentOnly)
            {
                string requestHeadersXml = this.GetHeaderResponseDictionaryXml();
                if (requestHeadersXml == null)
                {
                    requestHeadersXml = "";
                }
                byte[] headersBytes = Encoding.UTF8.GetBytes(requestHeadersXml);
                response.Add(headersBytes);
            }

            // Config.ContentType
            byte[] contentTypeBytes;
            if (!contentOnly)
            {
                contentTypeBytes = Encoding.UTF8.GetBytes(this.ResponseContentType);
                response.Add(contentTypeBytes);
            }

            // Gestion de la compression gzip
            byte[] contentBytes = this.ResponseContent;
            // Compression is applied to each flushed content separately. With chunking, every
            // piece is therefore its own gzip stream.
            if (this.responseContentCompressed && contentBytes != null)
            {
                byte[] data = new byte[4096];
                MemoryStream inFile = new MemoryStream(contentBytes);
                MemoryStream outFile = new MemoryStream();
                System.IO.Compression.GZipStream compress =
                  new System.IO.Compression.GZipStream(outFile,
                  System.IO.Compression.CompressionMode.Compress);
                int count = 0;
                while ((count = inFile.Read(data, 0, data.Length)) != 0)
                {
                    compress.Write(data, 0, count);
                }
                compress.Flush();
                compress.Close();
                contentBytes = outFile.ToArray();
            }

            // Content datas
            int contentLength = 0;
            if (contentBytes != null)
            {
                contentLength = contentBytes.Length;
            }
            
            if (contentLength > 0)
            {
                response.Add(contentBytes);
            }
            else
            {
                // An empty array is always added, so the reader receives a content entry even when
                // there is no content.
                response.Add(new byte[] { });
            }
            return response;
        }

        /// <summary>
        /// Marks "Transfer-Encoding: content", which enables the same piece-by-piece flushing as
        /// chunked mode.
        /// </summary>
        private void ActivateContentTransfert()
        {
            // Positionnement du header de transfert
            if (!responseHeaders.ContainsKey("Transfer-Encoding"))
            {
                responseHeaders.Add("Transfer-Encoding", "content");
            }
            this.chunkingContentTransfertActivated = true;
            this.firstChunkSended = false;
        }

        public void ActivateChunkingContentTransfert()
        {
            this.ActivateChunkingContentTransfert(false);
        }

        /// <summary>
        /// Passing true means the header frame has already been sent, so the next flush sends
        /// content only. An existing Transfer-Encoding header is not replaced.
        /// </summary>
        public void ActivateChunkingContentTransfert(bool firstChunkSended)
        {
            // Positionnement du header de transfert
            if (!responseHeaders.ContainsKey("Transfer-Encoding"))
            {
                responseHeaders.Add("Transfer-Encoding", "chunked");
            }
            this.chunkingContentTransfertActivated = true;
            this.firstChunkSended = firstChunkSended;

        }

        // non with chunking explanation :
        // http://fr.wikipedia.org/wiki/Chunked_transfer_encoding
        public bool DesactivateChunkingContentTransfert()
        {
            // Chunking can only be turned off before the first chunk is sent. After that the
            // header has already gone out and false is returned.
            bool success = !this.firstChunkSended;

            if(success)
            {
                if (responseHeaders.ContainsKey("Transfer-Encoding"))
                {
                    responseHeaders.Remove("Transfer-Encoding");
                }
                this.chunkingContentTransfertActivated = false;
            }            
            return (success);
        }
        public void SetAuthentification(string userName)
        {
            if (!string.IsNullOrEmpty(userName))
            {
                authenticatedUserName = userName;
                authenticated = true;
            }
            else
            {
                // The previous user name is kept when authentication is cleared.
                authenticated = false;
            }
        }

        /// <summary>
        /// Writes the same attributes that AppliActionParam reads, except "clientVersion". A token
        /// rebuilt from this XML therefore has an empty ClientVersion.
        /// </summary>
        private string GetActionParamXml(Encoding actionparamXmlEncoding)
        {
            StringWriter stringWriter = new StringWriter();
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.ConformanceLevel = ConformanceLevel.Document;
            xmlSettings.Encoding = actionparamXmlEncoding;
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings);
            xmlWriter.WriteStartElement("APPLICATION");
            xmlWriter.WriteAttributeString("assembly", this.priroVexActionParamAssembly);
            xmlWriter.WriteAttributeString("name", this.priroVexActionParamName);
            xmlWriter.WriteAttributeString("type", this.priroVexActionParamType);
            xmlWriter.WriteAttributeString("config", this.priroVexActionParamConfig);
            if (!string.IsNullOrEmpty(this.priroVexActionParamAssembly))
            {
                xmlWriter.WriteString(this.priroVexActionParamAssembly);
            }
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            xmlWriter.Close();
            return stringWriter.ToString();
        }

        /// <summary>
        /// Keeps the raw XML, then reads the APPLICATION attributes. Fields set before an error are
        /// kept. The "config" attribute also becomes the session name, and "clientVersion" also
        /// becomes ClientVersion.
        /// </summary>
        private void AppliActionParam(string actionParamXml)
        {
            this.priroVexActionParam = actionParamXml;
            try
            {
                StringReader stringReader = new StringReader(actionParamXml);
                XmlTextReader xmlReader = new XmlTextReader(stringReader);
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlReader.XmlResolver = null;
                while (xmlReader.Read())
                {
                    // On extrait et vérifie l'attribut "server"
                    // le header peut contenir un attribut "server" ayant pour valeur
                    // "prirovex". Dans ce cas, les paramètres d'accès au RemotingHost
                    // seront extraits depuis le client.
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "APPLICATION")
                    {
                        if (xmlReader.MoveToAttribute("name"))
                        {
                            this.priroVexActionParamName = xmlReader.Value;
                            // Returning to the element makes the Read below move into the
                            // element's content instead of past an attribute.
                            xmlReader.MoveToElement();
                        }
                        if (xmlReader.MoveToAttribute("assembly"))
                        {
                            this.priroVexActionParamAssembly = xmlReader.Value;
                            xmlReader.MoveToElement();
                        }
                        if (xmlReader.MoveToAttribute("type"))
                        {
                            this.priroVexActionParamType = xmlReader.Value;
                            xmlReader.MoveToElement();
                        }
                        if (xmlReader.MoveToAttribute("config"))
                        {
                            this.priroVexActionParamConfig = xmlReader.Value;
                            this.operationSessionName = this.priroVexActionParamConfig;
                            xmlReader.MoveToElement();
                        }
                        if (xmlReader.MoveToAttribute("clientVersion"))
                        {
                            this.priroVexActionParamClientVersion = xmlReader.Value;
                            this.clientVersion = this.priroVexActionParamClientVersion;
                            xmlReader.MoveToElement();
                        }
                        // on lit la valeur du node
                        if (xmlReader.Read() && xmlReader.NodeType == XmlNodeType.Text)
                        {
                            // Text inside APPLICATION overrides the "assembly" attribute.
                            priroVexActionParamAssembly = xmlReader.Value;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Re-encodes with the default ANSI code page and decodes the bytes as UTF-8. This reverses
        /// UTF-8 text that was read with that code page. With Windows-1252, "Ã©" becomes "é".
        /// </summary>
        private string DecodeUnicodeRepresentationOnePass(string source)
        {
            byte[] unicodeBytes = Encoding.Default.GetBytes(source);
            return Encoding.UTF8.GetString(unicodeBytes);
        }

        /// <summary>
        /// Repeats the one-pass decode until the text no longer changes. An invalid UTF-8 sequence
        /// throws, which ends the loop and returns the last good result.
        /// </summary>
        private string DecodeUnicodeRepresentationAutoPass(string source)
        {
            string toDecode = source;
            try
            {
                // La classe UTF8Encoding decode les unicodes de facon automatique
                // dans le cas ou l'encodage est défini à UTF8
                // Il faut cependant que la méthode de décodage soit configurée pour
                // levé une excéption quand il y une erreur à la place de mettre "?"
                // (C'est pas exactement la philosophie de Microsoft...)
                UTF8Encoding utf8Encoding = new UTF8Encoding(false, true);
                while (true)
                {
                    byte[] unicodeBytes = Encoding.Default.GetBytes(toDecode);
                    string testString = utf8Encoding.GetString(unicodeBytes);
                    if (testString == toDecode)
                    {
                        break;
                    }
                    toDecode = testString;
                }
            }
            catch (Exception)
            {
            }
            return toDecode;
        }
        // Permet de basculer la communication sur le serveur local
        // NOTE: Définit automatique la valeur des propriétés
        // OperationChannelName et OperationCurrentChannelName à "local"
        public void MoveToNextChannel()
        {
            this.operationCurrentChannel = RestToken.OperationChannelLocal;
        }

        /// <summary>
        /// Strings and booleans are stored as UTF-8 text, so true becomes "True". A byte array is
        /// stored by reference. Other types and null leave the previous content in place.
        /// </summary>
        public void SetResponseContent(object responseContent)
        {

            // D'accord pour la synchro : je voyais les "out of nary" dûs aux append scheduler.
            lock (flushLocker)
            {
                if (responseContent != null)
                {
                    if (responseContent is string)
                    {
                        this.responseContent = Encoding.UTF8.GetBytes(responseContent.ToString());
                    }
                    else if (responseContent is bool)
                    {
                        this.responseContent = Encoding.UTF8.GetBytes(responseContent.ToString());
                    }
                    else if (responseContent is byte[])
                    {
                        this.responseContent = (byte[])responseContent;
                    }
                }
                // Setting and flushing happen under the same lock, so tokens sharing flushLocker
                // and a connection cannot interleave their frames.
                if (multiThreaded)
                {
                    FlushResponseUnlocked();
                }
            }
        }

        public string GetHeaderRequestDictionaryXml()
        {
            return GetHeaderDictionaryXml(this.requestHeaders);
        }

        public string GetHeaderResponseDictionaryXml()
        {
            string headerResponseContent;
            // Force redondance
            headerResponseContent = GetHeaderDictionaryXml(this.responseHeaders);
            return headerResponseContent;
        }

        /// <summary>
        /// Existing headers, including Content-type, are cleared first. Only HttpHeader elements
        /// that have both Name and Value attributes add a header. Malformed XML throws to the
        /// caller and leaves the headers partly filled.
        /// </summary>
        public void SetResponseHeaderXml(string responseHeadersXml)
        {
            if (!string.IsNullOrEmpty(responseHeadersXml))
            {
                this.responseHeaders.Clear();
                StringReader stringReader = new StringReader(responseHeadersXml);
                XmlTextReader xmlReader = new XmlTextReader(stringReader);
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlReader.XmlResolver = null;
                while (xmlReader.Read())
                {
                    // These are reset on every node, so name and value must come from the same
                    // HttpHeader element.
                    bool addHeader = false;
                    string headerName = null;
                    string headerValue = null;
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        if (xmlReader.Name.ToUpper() == "HTTPHEADER")
                        {
                            headerName = xmlReader.GetAttribute("Name");
                            headerValue = xmlReader.GetAttribute("Value");
                            addHeader = true;
                        }

                        if (xmlReader.Name.ToUpper() == "NAME")
                        {
                            headerName = xmlReader.Value;
                        }
                        else if (xmlReader.Name.ToUpper() == "VALUE")
                        {
                            headerValue = xmlReader.Value;
                        }

                        if (addHeader)
                        {
                            if (headerName != null && headerValue != null)
                            {
                                this.SetResponseHeaders(headerName, headerValue);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the file as a series of 40 KB blocks (40960 bytes). The first block carries the
        /// status and headers, and a final empty write ends the response. An empty file still sends
        /// the header frame and then closes.
        /// </summary>
        public bool TransmitFile(string fileName)
        {
            bool success = true;


            System.Diagnostics.Trace.TraceInformation("Début téléchargement : \r\n " + fileName);

            byte[] chunk = new byte[1024 * 40];
            // The file is opened outside the try, so a missing file throws to the caller before
            // anything is sent.
            System.IO.FileStream localFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            // An existing Transfer-Encoding header is kept. Only the chunking flag is forced on.
            this.ActivateContentTransfert();
            int read = 0;
            while ((read = localFile.Read(chunk, 0, chunk.Length)) > 0)
            {
                try
                {

                    if (read < chunk.Length)
                    {
                        // Resize makes a new, shorter array only for the final short read, so just
                        // the bytes read are sent.
                        System.Array.Resize<byte>(ref chunk, read);
                    }

                    // on force l'envoi par chunk
                    this.SetResponseContent(chunk);
                    this.FlushResponse();

                }
                catch (Exception ex)
                {
                    success = false;
                    System.Diagnostics.Trace.TraceError("Echec du téléchargement : \r\n " + fileName);
                    System.Diagnostics.Trace.TraceError(ex.Message);
                    System.Diagnostics.Trace.TraceError(ex.StackTrace);
                    break;
                }
            }
            // fermer le file stream
            localFile.Close();
            localFile.Dispose();
            // After a failed block the empty write is skipped, so the response is not closed.
            if (success)
            {
                try
                {
                    // on écrit un contenu vide qui va déclencher le flush de fin
                    this.SetResponseContent(new byte[0]);
                    this.FlushResponse();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("Echec du téléchargement : \r\n " + fileName);
                    System.Diagnostics.Trace.TraceError(ex.Message);
                    System.Diagnostics.Trace.TraceError(ex.StackTrace);
                    success = false;
                }
                if (success)
                {
                    System.Diagnostics.Trace.TraceInformation("Succès du téléchargement : \r\n " + fileName);
                }
            }
            return (success);
        }
                    
    }

}
