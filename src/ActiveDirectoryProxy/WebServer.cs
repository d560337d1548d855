/*
 * Runs an HTTP service that accepts encrypted XML requests, queries Active Directory and returns
 * encrypted XML responses. One listener thread registers asynchronous accepts, and each accepted
 * context is pushed onto a shared queue guarded by a lock. A fixed pool of worker threads drains
 * that queue, and the _ready event is set whenever items may be waiting. Each request is decrypted
 * with 3DES, dispatched on its command element, and answered with a response built by
 * concatenating strings, then 3DES-encoded. Start must run before Stop has any effect, because
 * Stop only acts while the listener is listening.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.IO;

namespace ActiveDirectoryProxy
{
    public class WebServer : IDisposable
	
    {
        
            public static WebServer webServer;

            /// <summary>
            /// Settings are loaded in Start, not in the constructor, so every getter used later
            /// depends on Start having called read first.
            /// </summary>
            private ProxySettings _sett;

            private readonly HttpListener _listener;
            private readonly Thread _listenerThread;

            /// <summary>
            /// The worker count is fixed by the constructor's maxThreads argument. The threads
            /// themselves are created only in Start.
            /// </summary>
            private readonly Thread[] _workers;
            /// <summary>
            /// _stop tells every thread to finish. _ready is a manual-reset event, so it stays
            /// signalled until a worker finds the queue empty and resets it.
            /// </summary>
            private readonly ManualResetEvent _stop, _ready;
            /// <summary>
            /// The queue is shared between the accept callback and all workers, and every access to
            /// it goes through lock(_queue).
            /// </summary>
            private Queue<HttpListenerContext> _queue;

            public WebServer(int maxThreads = 5)
            {


                _sett = new ProxySettings();

                _workers = new Thread[maxThreads];
                _queue = new Queue<HttpListenerContext>();

                _stop = new ManualResetEvent(false);
                _ready = new ManualResetEvent(false);

                _listener = new HttpListener();
                // The thread object is created here but only started in Start, after the listener
                // is already listening, so its loop condition holds from the start.
                _listenerThread = new Thread(HandleRequests);


            }
            ~WebServer()
            {
                Stop();
            }

            public void Start()
            {


            // Reads the settings first, because the prefix, port and encryption key all come from
            // them.
            _sett.read();

            string ip = _sett.getIp();

            if (ip == "")
                ip = "+";
            _listener.Prefixes.Add(_sett.getProtocol() + ip + ":" + _sett.getPort() + "/");
            _listener.Start();

            _listenerThread.Start();

            // Each worker is a new thread running Worker. They all wait on the same events and
            // compete for the same queue.
            for (int i = 0; i < _workers.Length; i++)
            {
                _workers[i] = new Thread(Worker);
                _workers[i].Start();
            }
            Utils.logIt("WebListener Started on port " + _sett.getPort() + "  " + Assembly.GetExecutingAssembly().GetName().Version);

            }

            


            public void Dispose()
            {
                Stop();
            }

            public void Stop()
            {
                // The IsListening guard turns a second call, such as Dispose followed by the
                // finalizer, into a no-op once the listener has stopped.
                if (_listener.IsListening)
                {
                    // The order matters. The threads are signalled and joined first, and only then
                    // is the listener stopped, so workers can finish writing responses to contexts
                    // they have already dequeued.
                    _stop.Set();
                    _listenerThread.Join();
                    foreach (Thread worker in _workers)
                        worker.Join();
                    _listener.Stop();
                    // Clears the static Active Directory entry, so a later request would find
                    // GetDirectoryEntry null and set the connection settings again.
                    ActiveDirectory.removeEntry();
                    Utils.logIt("WebListener stopped");
                }
            }

            void HandleRequests()
            {
                while (_listener.IsListening)
                {
                    // Each pass starts one asynchronous accept and then blocks until either a
                    // client connects or _stop is set. The ContextReady callback then completes
                    // the accept, and the loop issues the next one.
                    var context = _listener.BeginGetContext(ContextReady, null);

                    // WaitAny returns the index of the signalled handle. Index 0 is _stop, so the
                    // thread exits and leaves any pending accept unfinished.
                    if (0 == WaitHandle.WaitAny(new[] { _stop, context.AsyncWaitHandle }))
                        return;
                }
            }

            void ContextReady(IAsyncResult ar)
            {
                try
                {
                    lock (_queue)
                    {
                        // EndGetContext can throw once the listener is shutting down. The empty
                        // catch drops that accept instead of crashing the callback thread.
                        _queue.Enqueue(_listener.EndGetContext(ar));
                        // Setting _ready inside the lock keeps enqueueing and signalling atomic
                        // with respect to a worker's check-and-reset below.
                        _ready.Set();
                    }
                }
                catch { return; }
            }

        private void Worker()
        {
            // _ready comes first in the array. When both events are signalled, WaitAny returns the
            // lowest index, so workers keep draining queued requests after Stop and exit only once
            // the queue is empty and _ready has been reset.
            WaitHandle[] wait = new[] { _ready, _stop };
            while (0 == WaitHandle.WaitAny(wait))
            {
                HttpListenerContext context;
                lock (_queue)
                    if (_queue.Count > 0)
                        context = _queue.Dequeue();
                    else
                    {
                        // An empty queue resets _ready under the same lock that enqueueing uses,
                        // so a request added afterwards sets it again and is not missed.
                        _ready.Reset();
                        continue;
                    }

                try  {
                    ProcessRequest(context);
                }
                catch (Exception e)
                {
                        // Any exception that escapes ProcessRequest is logged at level 3, and the
                        // connection is aborted without a response body.
                        Utils.logIt(e.Message + "\r\n" + e.Source + "\r\n" + e.StackTrace,3);
                        context.Response.Abort();
                }


            }

        }

            
        private void ProcessRequest(HttpListenerContext context)
        {
            var response = context.Response;

                // The whole request body is read as one string and then passed through 3DES
                // decoding with the configured key before any parsing happens.
                StreamReader sr = new StreamReader(context.Request.InputStream);
                string postdata = sr.ReadToEnd();

                postdata = Utils.DecodeFrom3DES(postdata, _sett.getEncriptionKey());

                string status = "";
                string data = "";
                string statusmessage="";

                // A body that decodes to an empty string or lacks an XML declaration gets only
                // this status text, with no data and no status message.
                if (postdata == "" || postdata.IndexOf("<?xml") == -1)
                {
                    status = "Wrong incoming data (maybe encryption phrases in ActiveDirectoryProxy and  ZenlaVik Auth System settings do not match).";
                }
                else
                {
                   
                    // Every exception inside this block, including a missing command node, a
                    // missing username or password, or non-numeric paging values rejected by
                    // int.Parse, is caught below and reported as a bad XML status.
                    try
                    {


                        
                        XmlDocument xdoc = new XmlDocument();
                        // A null XmlResolver stops LoadXml from fetching external entities or DTDs
                        // named in the request.
                        xdoc.XmlResolver = null;
                        xdoc.LoadXml(postdata);
                        XmlNode xnode = xdoc.SelectSingleNode("/request/command");
                        string command = xnode.InnerText;

                        string ldapbase = "";
                        string ldapuser = "";
                        string ldapgroup = "";
                        string ldapsearch = "";


                        xnode = xdoc.SelectSingleNode("/request/ldapbase");
                        if (xnode != null)
                            ldapbase = xnode.InnerText;

                        xnode = xdoc.SelectSingleNode("/request/ldapuser");
                        if (xnode != null)
                            ldapuser = xnode.InnerText;

                        xnode = xdoc.SelectSingleNode("/request/ldapgroup");
                        if (xnode != null)
                            ldapgroup = xnode.InnerText;
                        ldapgroup = "";


                        xnode = xdoc.SelectSingleNode("/request/ldapgroup");
                        if (xnode != null)
                            ldapsearch = xnode.InnerText;


                        // The static Active Directory connection settings are applied only while
                        // no directory entry exists, so they are set once and reused by later
                        // requests. The remote server and port are applied only when getUseRemote
                        // is positive.
                        if ((command == "test") || (command == "authenficate") || (command=="getAllUsers") || (command=="getAllRoles"))
                        {
                            if (ActiveDirectory.GetDirectoryEntry() == null)
                            {
                                ActiveDirectory.setADUsername(_sett.getADUsername());
                                ActiveDirectory.setADPassword(_sett.getADPassword());
                                ActiveDirectory.setDomain(_sett.getADDomain());
                                if (_sett.getUseRemote() > 0)
                                {
                                    ActiveDirectory.setRemotePort(_sett.getRemotePort());
                                    ActiveDirectory.setRemoteServer(_sett.getRemoteServer());
                                }

                            }
                        }
                        
                        if (command == "test")
                        {

                            // "test" is the success status. The FetchUsers result is discarded,
                            // and only its error string decides between "test" and "NO".
                            status = "test";

                            ActiveDirectory ad = new ActiveDirectory();
                            ad.FetchUsers(ad.buildLDAPString(ldapbase, ldapuser, ldapgroup), ldapsearch, "", 1, 0, 0);

                            if (ad.getError() != "")
                            {
                                status = "NO";
                                statusmessage = "<statusmessage>" + Utils.EncodeToBase64(ad.getError()) + "</statusmessage>";
                            }
                                                        

                        }
                        else if (command == "authenficate")
                        {
                            string username, password;

                            xnode = xdoc.SelectSingleNode("/request/username");
                            // The username and password arrive Base64-encoded inside the already
                            // decrypted XML.
                            username = Utils.DecodeFromBase64(xnode.InnerText);

                            xnode = xdoc.SelectSingleNode("/request/password");
                            password = Utils.DecodeFromBase64(xnode.InnerText);

                            

                            ActiveDirectory ad = new ActiveDirectory();

                            

                            if (ad.checkUser(username,password, _sett.getUseNegotiate()))
                            {
                                // Error text always goes into statusmessage as Base64, so it
                                // cannot break the hand-built response XML.
                                status = "OK";
                            }
                            else
                            {
                                status = "NO";
                                statusmessage = "<statusmessage>" + Utils.EncodeToBase64(ad.getError()) + "</statusmessage>";
                            }


                        }
                        else if (command == "getAllUsers")
                        {
                            // All paging fields default to zero when their elements are absent.
                            // With page or itemsperpage at zero, the slicing below is skipped and
                            // the whole filtered list is returned.
                            int adddomain = 0;
                            int useupn = 0;
                            int page = 0;
                            int itemsperpage = 0;
                            string search = "";

                            xnode = xdoc.SelectSingleNode("/request/adddomain");
                            if (xnode != null)
                                adddomain = int.Parse(xnode.InnerText);

                            xnode = xdoc.SelectSingleNode("/request/useupn");
                            if (xnode != null)
                                useupn = int.Parse(xnode.InnerText);

                            xnode = xdoc.SelectSingleNode("/request/page");
                            if (xnode != null)
                                page = int.Parse(xnode.InnerText);

                            xnode = xdoc.SelectSingleNode("/request/itemsperpage");
                            if (xnode != null)
                                itemsperpage = int.Parse(xnode.InnerText);

                            xnode = xdoc.SelectSingleNode("/request/search");
                            if (xnode != null)
                                search = xnode.InnerText;

                            ActiveDirectory ad = new ActiveDirectory();

                            // The fetch window is widened by two on each side. For page 3 with 10
                            // items per page, it asks for 18 to 32. For page 1 it asks for 0 to
                            // 12, because the start is clamped at zero. When page times
                            // itemsperpage is not positive, it passes 0 as the end.
                            List<ActiveDirectoryUserItem> result = ad.FetchUsers(ad.buildLDAPString(ldapbase, ldapuser, ldapgroup), ldapsearch, ad.buildTermSearch(useupn==0 ? "samaccountname" : "userprincipalname" ,search), 0,
                                (page - 1) * itemsperpage - 2 > 0 ? (page - 1) * itemsperpage - 2 : 0,
                                page * itemsperpage > 0 ? page * itemsperpage + 2 : 0);


                            if (ad.getError() == "")
                            {
                                //pagination on search
                                
                                if (search != "")
                                {
                                    search = search.ToLower();
                                    
                                    for (int x = 0; x < result.Count; )
                                    {
                                        ActiveDirectoryUserItem it = result[x];

                                        // Items flagged isDummy are kept without testing, and only
                                        // real entries are filtered.
                                        if (it.isDummy) { x++; continue;}

                                        // This is a case-insensitive prefix match, because IndexOf
                                        // must return 0. Removing an item leaves x unchanged, so
                                        // the next item that shifts into slot x is still checked.
                                        if ((useupn==0) &&  (it.getUsername().ToLower().IndexOf(search) != 0))
                                        {
                                            result.RemoveAt(x);
                                        }
                                        else if ((useupn == 1) && (it.getUserprincipalname().ToLower().IndexOf(search) != 0))
                                        {
                                            result.RemoveAt(x);
                                        }
                                        else
                                        {
                                            x++;
                                        }
                                    }
                                }
                                


                                //pagination
                                int total=result.Count;
                                // Total counts the filtered list before slicing. For example, with
                                // 25 items, page 2 and 10 per page, indices 10 to 19 are returned,
                                // and total stays 25. A page beyond the end yields an empty list.
                                if((itemsperpage > 0) && page>0)
                                {
                                    int startindex=(page-1)*itemsperpage;
                                    int endindex = page*itemsperpage;

                                    List<ActiveDirectoryUserItem> temp = new List<ActiveDirectoryUserItem>();
                                    for (; (startindex < endindex) && (startindex<result.Count); startindex++)
                                    {
                                            temp.Add(result[startindex]);
                                    }
                                    result = temp;

                                }

                                //add domain
                                for (int x = 0; x < result.Count; x++)
                                {
                                    // Every returned item gets the static domain from
                                    // ActiveDirectory, whether or not the adddomain flag is set.
                                    // The flag is only echoed back.
                                    result[x].setDomain(ActiveDirectory.getDomain());
                                }


                                JavaScriptSerializer serializer = new JavaScriptSerializer();

                                // Each output field is JSON or plain text encoded as Base64, so
                                // the values are not XML-escaped when concatenated.
                                data = "<data>" + Utils.EncodeToBase64(serializer.Serialize(result)) + "</data>";
                                data += "<adddomain>" + Utils.EncodeToBase64(adddomain.ToString()) + "</adddomain>";
                                data += "<page>" + Utils.EncodeToBase64(page.ToString()) + "</page>";
                                data += "<itemsperpage>" + Utils.EncodeToBase64(itemsperpage.ToString()) + "</itemsperpage>";
                                data += "<search>" + Utils.EncodeToBase64(search) + "</search>";
                                data += "<total>" + Utils.EncodeToBase64(total.ToString()) + "</total>";

                            }
                            else
                            {
                                status = "NO";
                                statusmessage = "<statusmessage>" + Utils.EncodeToBase64(ad.getError()) + "</statusmessage>";
                            }

                        }
                        else if (command == "getAllRoles")
                        {
                            string search = "";

                            xnode = xdoc.SelectSingleNode("/request/search");
                            if (xnode != null)
                                search = xnode.InnerText;

                            ActiveDirectory ad = new ActiveDirectory();

                            // Roles are fetched with a "name" term built from the search text, and
                            // then filtered again locally below.
                            List<string> result = ad.FetchRoles(ad.buildLDAPString(ldapbase, ldapuser, ldapgroup), ldapsearch, ad.buildTermSearch("name", search));

                            if (ad.getError()=="")
                            {
                                // Page and itemsperpage are parsed only after a successful fetch,
                                // so a bad value here still falls through to the outer catch.
                                int page = 0;
                                int itemsperpage = 0;
                                xnode = xdoc.SelectSingleNode("/request/page");
                                if (xnode != null)
                                    page = int.Parse(xnode.InnerText);

                                xnode = xdoc.SelectSingleNode("/request/itemsperpage");
                                if (xnode != null)
                                    itemsperpage = int.Parse(xnode.InnerText);
                                
                                
                                if (search != "")
                                {
                                    
                                    for (int x = 0; x < result.Count; )
                                    {
                                        string it = result[x];
                                        
                                        // The same case-insensitive prefix rule as for users
                                        // applies here, but no entries are exempt.
                                        if (it.ToLower().IndexOf(search.ToLower()) != 0)
                                        {
                                            result.RemoveAt(x);
                                        }
                                        else
                                        {
                                            x++;
                                        }
                                    }
                                }



                                //pagination
                                int total = result.Count;
                                // This is the same slicing as for users. For example, with 7
                                // roles, page 2 and 5 per page, indices 5 and 6 are returned and
                                // total is 7.
                                if ((itemsperpage > 0) && page > 0)
                                {
                                    int startindex = (page - 1) * itemsperpage;
                                    int endindex = page * itemsperpage;

                                    List<string> temp = new List<string>();
                                    for (; (startindex < endindex) && (startindex < result.Count); startindex++)
                                    {
                                        temp.Add(result[startindex]);
                                    }
                                    result = temp;

                                }




                                JavaScriptSerializer serializer = new JavaScriptSerializer();

                                data = "<data>" + Utils.EncodeToBase64(serializer.Serialize(result)) + "</data>";
                                data += "<page>" + Utils.EncodeToBase64(page.ToString()) + "</page>";
                                data += "<itemsperpage>" + Utils.EncodeToBase64(itemsperpage.ToString()) + "</itemsperpage>";
                                data += "<search>" + Utils.EncodeToBase64(search) + "</search>";
                                data += "<total>" + Utils.EncodeToBase64(total.ToString()) + "</total>";
                            }
                            else
                            {
                                status = "NO";
                                statusmessage = "<statusmessage>" + Utils.EncodeToBase64(ad.getError()) + "</statusmessage>";
                            }


                        }
                        else
                        {
                            // Unrecognised commands, including any spelling other than
                            // "authenficate", end up here with no data.
                            status = "Wrong incoming command";
                        }


                    }
                    catch (Exception e)
                    {
                        Utils.logIt(e.Message);
                        status = "Wrong incoming xml data (maybe encryption phrases in ActiveDirectoryProxy and  ZenlaVik Auth System settings do not match)";
                    }
                }

                // On success for getAllUsers and getAllRoles, status stays empty, so clients must
                // check the status message rather than a fixed OK value. Status, data and
                // statusmessage are inserted unescaped.
                string responsestring = "<?xml version=\"1.0\"?>" +
                    "<response>" +
                    "<status>" + status + "</status>" + data + statusmessage +
                    "<time>" + DateTime.Now.ToString() + "</time>" +
                    "<version>" + Assembly.GetExecutingAssembly().GetName().Version + "</version>" +
                    "</response>";


                Utils.logIt("\r\n\r\n-------------------------------------------------------------------");
                // Any request containing a password element is replaced by a placeholder in the
                // log. The response is logged in plain text before encryption.
                Utils.logIt(postdata != null && postdata.IndexOf("<password>") != -1 ? "[request with credentials not logged]" : postdata);
                Utils.logIt(responsestring);

                // The response is encrypted with the same configured key used to decrypt the
                // request.
                responsestring = Utils.EncodeTo3DES(responsestring, _sett.getEncriptionKey());
    
                // The encoded response is sent as ASCII bytes, and ContentLength64 is set from the
                // exact byte count before the stream is written and closed.
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(responsestring);
                
                response.ContentLength64 = buffer.Length;
    
                Stream output = response.OutputStream;
                output.Write(buffer,0,buffer.Length);
                output.Close();
            
        }

    }
}
