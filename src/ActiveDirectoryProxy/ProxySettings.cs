/*
 * Keeps the proxy's configuration in memory and persists it as a flat XML document under
 * settingsFilePath. write emits one child element per setting beneath a Settings root and stores
 * the directory password 3DES-encrypted with a 32-character key derived from the SME key. read
 * walks the elements back into the fields and decrypts the password with whatever key is set when
 * that element is reached. Failures in read are logged, kept for getError and reported by a false
 * return rather than thrown.
 */
using System;
using System.IO;
using System.Xml;

namespace ActiveDirectoryProxy
{
    public class ProxySettings
    {
        /// <summary>
        /// Computed once when an instance is created, so settingsFilePath must be assigned before
        /// construction; later changes to it do not move an existing instance's file.
        /// </summary>
        private string _fileName = Path.Combine(settingsFilePath, "TorsaTec.ADProxy.Settings.xml");
        /// <summary>
        /// Holds the message of the most recent read failure, returned by getError.
        /// </summary>
        private string _error = "";

        public static string settingsFilePath = "";

        private string _remote_server = "";
        private string _remote_port = "";

        /// <summary>
        /// These defaults survive when no file exists or an element is absent: http protocol, port
        /// 8999, both flags 0, remote server and port empty, and the directory username, password
        /// and domain null.
        /// </summary>
        private string _protocol = "http://";
        private string _bind_ip = "";
        private int _port = 8999;

        
        public String getError()
        {
            return _error;
        }

        /// <summary>
        /// Stored and written as an integer; read converts the text with Utils.parseInt, so
        /// unparsable text becomes 0.
        /// </summary>
        private int _use_negotiate = 0;
        public void setUseNegotiate(int use_negotiate)
        {
            this._use_negotiate = use_negotiate;
        }
        public int getUseNegotiate()
        {
            return _use_negotiate;
        }

        private int _use_remote = 0;
        public void setUseRemote(int use_remote)
        {
            this._use_remote = use_remote;
        }
        public int getUseRemote()
        {
            return _use_remote;
        }

        public void setRemoteServer(String remote_server)
        {
            this._remote_server = remote_server;
        }
        public String getRemoteServer()
        {
            return _remote_server;
        }

        public void setRemotePort(String remote_port)
        {
            this._remote_port = remote_port;
        }
        public String getRemotePort()
        {
            return _remote_port;
        }

        public void setADUsername(String ad_username)
        {
            this._ad_username = ad_username;
        }
        public String getADUsername()
        {
            return _ad_username;
        }

        public void setADPassword(String ad_password)
        {
            this._ad_password = ad_password;
        }
        public String getADPassword()
        {
            return _ad_password;
        }

        public void setADDomain(String ad_domain)
        {
            this._ad_domain = ad_domain;
        }
        public String getADDomain()
        {
            return _ad_domain;
        }

        public void setProtocol(String protocol)
        {
            this._protocol = protocol;
        }
        public String getProtocol()
        {
            return _protocol;
        }

        public void setIp(String ip)
        {
            this._bind_ip = ip;
        }

        public String getIp()
        {
            return _bind_ip;
        }

        public void setPort(int port)
        {
            this._port = port;
        }
        public int getPort()
        {
            return _port;
        }

        private String _sme_key;
        /// <summary>
        /// Setting the SME key also recomputes the encryption key; a null key throws in
        /// setEncriptionKey because its Length is read.
        /// </summary>
        public void setSmeKey(String sme_key)
        {
            this._sme_key = sme_key;
            this.setEncriptionKey(_sme_key);
        }
        public String getSmeKey()
        {
            return _sme_key;
        }

        private String _ad_username;
        private String _ad_password;
        private String _ad_domain;
        
        //Used to encript the file store.
        private String _encription_key;
        public String getEncriptionKey()
        {
            return _encription_key;
        }
        /// <summary>
        /// Forces the key to exactly 32 characters, the minimum Utils' 3DES methods accept. Longer
        /// keys are cut, so a 40-character key keeps its first 32, and shorter ones get trailing
        /// spaces, so "abc" becomes "abc" followed by 29 spaces. Utils then uses characters 0 to 23
        /// as the cipher key and 24 to 31 as the IV.
        /// </summary>
        private void setEncriptionKey(String sme_key)
        {
            _encription_key = sme_key;
            if (_encription_key.Length > 32)
                _encription_key = _encription_key.Substring(0, 32);
            else
            {
                for (int i = _encription_key.Length; i < 32; i++)
                {
                    _encription_key += " ";
                }
            }
        }

        public void write()
        {
            // CreateDirectory does nothing when the folder already exists, so write can be called
            // repeatedly.
            System.IO.Directory.CreateDirectory(ProxySettings.settingsFilePath);

            // With a null encoding the writer produces UTF-8 and replaces any existing file.
            XmlTextWriter textWriter = new XmlTextWriter(_fileName, null);
            try
            {
                // writes the xml declaration
                textWriter.WriteStartDocument();

                // starts the root element
                textWriter.WriteStartElement("Settings");

                //Sme Key
                textWriter.WriteStartElement("smekey", "");
                // smekey is written before adpassword, so on read the encryption key is in place
                // by the time the password is decoded.
                textWriter.WriteString(this._sme_key);
                textWriter.WriteEndElement();

                //Ad username
                textWriter.WriteStartElement("adusername", "");
                textWriter.WriteString(this._ad_username);
                textWriter.WriteEndElement();

                //Ad password
                textWriter.WriteStartElement("adpassword", "");
                // Needs the SME key to have been set; otherwise the encryption key is null and
                // EncodeTo3DES throws, which leaves write after the finally has closed a partly
                // written file.
                textWriter.WriteString(Utils.EncodeTo3DES(this._ad_password, _encription_key));
                textWriter.WriteEndElement();

                //domain
                textWriter.WriteStartElement("domain", "");
                textWriter.WriteString(this._ad_domain);
                textWriter.WriteEndElement();

                //Use negotiate
                textWriter.WriteStartElement("usenegotiate", "");
                // Integer settings are written as decimal text and restored with Utils.parseInt.
                textWriter.WriteString(this._use_negotiate.ToString());
                textWriter.WriteEndElement();

                //Use remote
                textWriter.WriteStartElement("useremote", "");
                textWriter.WriteString(this._use_remote.ToString());
                textWriter.WriteEndElement();

                //Remote server
                textWriter.WriteStartElement("remoteserver", "");
                textWriter.WriteString(this._remote_server);
                textWriter.WriteEndElement();

                //Remote port
                textWriter.WriteStartElement("remoteport", "");
                textWriter.WriteString(this._remote_port);
                textWriter.WriteEndElement();

                //Protocol
                textWriter.WriteStartElement("protocol", "");
                textWriter.WriteString(this._protocol.ToString());
                textWriter.WriteEndElement();

                //listening ip
                textWriter.WriteStartElement("ip", "");
                textWriter.WriteString(this._bind_ip.ToString());
                textWriter.WriteEndElement();

                //listening port            
                textWriter.WriteStartElement("port", "");
                textWriter.WriteString(this._port.ToString());
                textWriter.WriteEndElement();

                // closes the root element
                textWriter.WriteEndElement();

                // ends the document
                textWriter.WriteEndDocument();
            }
            finally
            {
                // close the XmlTextWriter
                textWriter.Close();
            }
        }
        public bool read()
        {
            bool _bolReturn = true;
            // A missing file is not treated as an error: the fields keep their current values and
            // read returns true.
            if (System.IO.File.Exists(_fileName))
            {
                XmlTextReader textReader = new XmlTextReader(_fileName);
                try
                {
                    // Read until end of file
                    textReader.MoveToContent();
                    // MoveToContent stops on the Settings root and the first Read moves past it,
                    // so the loop sees only the child elements; elements with unknown names are
                    // read and ignored.
                    while (textReader.Read())
                    {
                        if ((textReader.NodeType == XmlNodeType.Element))
                        {
                            string line = textReader.Name;

                            //Set all settings values
                            string lineText = "";
                            // ReadString is skipped for self-closing elements such as <ip/>, which
                            // then yield an empty string; otherwise it consumes the text and
                            // leaves the reader on the end tag for the next Read.
                            if (!textReader.IsEmptyElement)
                            {
                                lineText = textReader.ReadString();
                            }

                            //AD username
                            if (line == "adusername")
                                this._ad_username = lineText;

                            //AD password
                            if (line == "adpassword")
                            {
                                // A failed decode is handled here so the remaining elements are
                                // still read: the password is blanked, the message is kept and
                                // logged, and the method will return false.
                                try
                                {
                                    this._ad_password = lineText;
                                    // An empty element leaves the password empty without
                                    // decrypting. Decryption uses the key set by an earlier smekey
                                    // element; if none came first, the key may still be null and
                                    // the decode throws into this catch.
                                    if (_ad_password != "")
                                        this._ad_password = Utils.DecodeFrom3DES(this._ad_password, _encription_key);
                                }
                                catch (Exception ex)
                                {
                                    this._ad_password = "";
                                    this._error = "Can not read Active Directory Administrator Password." + ex.Message;
                                    _bolReturn = false;
                                    Utils.logIt(ex.Message);
                                }
                            }

                            //Remote port
                            if (line == "remoteport")
                                this._remote_port = lineText;

                            //remote server
                            if (line == "remoteserver")
                                this._remote_server = lineText;

                            //Use of negotiation
                            if (line == "usenegotiate")
                                this._use_negotiate = Utils.parseInt(lineText);

                            //use remote
                            if (line == "useremote")
                                this._use_remote = Utils.parseInt(lineText);

                            //Domain
                            if (line == "domain")
                                this._ad_domain = lineText;

                            //Protocol
                            if (line == "protocol")
                                this._protocol = lineText;

                            //Listening ip
                            if (line == "ip")
                                this._bind_ip = lineText;

                            //Listening port
                            if (line == "port")
                                this._port = Utils.parseInt(lineText);

                            //Sme key
                            if (line == "smekey")
                            {
                                // Recomputes the encryption key at once so a later adpassword
                                // element can be decoded with it.
                                _sme_key = lineText;
                                this.setEncriptionKey(_sme_key);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Malformed XML stops reading at that point; settings applied before it keep
                    // their new values.
                    Utils.logIt(ex.Message);
                    this._error = ex.Message;
                    _bolReturn = false;
                }
                // Reached after both success and the handled exception, since the catch does not
                // rethrow.
                textReader.Close();
            }
            return _bolReturn;
        }
    }
}
