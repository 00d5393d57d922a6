/*
 * Keeps a main URL and an optional fallback URL and tracks which one current requests use. SetUrl
 * starts on the main server (1), and SwitchUrl flips between server 1 and 2 when a fallback
 * exists.
 */
using System;

namespace AlleLio.LexClient
{
    public class XiServiceClient
    {
        protected string i_CurrentURL;

        private string i_MainURL;
        private string i_FallbackURL;
        protected int i_CurrentServer;

        public XiServiceClient()
        {

        }

        protected void SetUrl(string MainURL, string FallbackURL)
        {
            i_MainURL = MainURL;
            i_FallbackURL = FallbackURL;
            i_CurrentServer = 1;
            i_CurrentURL = MainURL;
        }

        /// <summary>
        /// With no fallback (null or "") the exception is rethrown; otherwise the server toggles,
        /// for example 1→2 and then 2→1.
        /// </summary>
        protected void SwitchUrl(Exception ex)
        {
            if (i_FallbackURL == null || i_FallbackURL == "")
            {
                throw (ex);
            }
            else
            {
                if (i_CurrentServer == 1)
                {
                    i_CurrentServer = 2;
                    i_CurrentURL = i_FallbackURL;
                }
                else
                {
                    i_CurrentServer = 1;
                    i_CurrentURL = i_MainURL;
                }
            }
        }
    }
}
