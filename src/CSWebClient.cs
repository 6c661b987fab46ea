/*
 * Extends WebClient so that each request it creates carries a configurable timeout in
 * milliseconds, 60000 by default.
 */
using System;
using System.Net;

namespace GalveLio
{
    public class CSWebClient : WebClient
    {
        private int _timeout;

        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public CSWebClient()
        {
            this._timeout = 60000;
        }

        public CSWebClient(int timeout)
        {
            this._timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest wr = base.GetWebRequest(address);
            // The timeout is applied as each request is created, so changing Timeout affects later
            // downloads but not a running one.
            wr.Timeout = _timeout; // timeout in milliseconds
            return wr;
        }
    }
}
