/*
 * Talks to a remote account service with HTTPS GET requests and keeps a per-product serial in the
 * current user's registry. Login and Update first call Get_Serial, which reads the stored serial
 * or, when it is absent, has Set_Serial create one through Create_Serial and Next and save it.
 * Each request method escapes its query values, downloads the body with a CSWebClient that times
 * out after 10 seconds, and decodes the body by the response charset. Download and decoding
 * failures become an ERROR Response instead of an exception.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace GalveLio
{
    public class Authentication
    {
        /// <summary>
        /// Sends the serial and OS version string along with the credentials. On success Message
        /// holds the decoded body, and Status is set only on failure.
        /// </summary>
        public Response Login(string Username, string Password, string Product)
        {
            // This runs before the try, so a registry exception here reaches the caller instead of
            // becoming an ERROR response.
            string Serial = Get_Serial(Product);

            CSWebClient client = new CSWebClient(10000);

            Response resp = new Response();

            try
            {
                // Every value is escaped, so an & or = inside a password cannot split into extra
                // query parameters.
                byte[] response = client.DownloadData("https://www.zalbevia.com/auth/login.php?" + "product=" + Uri.EscapeDataString(Product) + "&username=" + Uri.EscapeDataString(Username) + "&password=" + Uri.EscapeDataString(Password) + "&serial=" + Uri.EscapeDataString(Serial) + "&os=" + Uri.EscapeDataString(Environment.OSVersion.ToString()));

                // If the server sends no Content-Type header, the constructor receives null and
                // throws, and the catch turns that into an ERROR response.
                ContentType ctype = new ContentType(client.ResponseHeaders[HttpResponseHeader.ContentType]);

                // A header with no charset is decoded as UTF-8. For example, 'text/plain' alone
                // becomes UTF-8, while 'text/html; charset=iso-8859-1' keeps Latin-1.
                if (ctype.CharSet == null)
                    ctype.CharSet = "UTF-8";

                resp.Message = Encoding.GetEncoding(ctype.CharSet).GetString(response);
            }
            catch (Exception ex)
            {
                // Callers detect failure through this value, because Message is left at the
                // Response default.
                resp.Status = "ERROR";
                resp.Error = ex.Message;
            }

            return resp;
        }

        /// <summary>
        /// Follows the same request pattern as Login, but sends no serial or OS version.
        /// </summary>
        public Response GetUserDetails(string Username, string Password, string Product)
        {
            CSWebClient client = new CSWebClient(10000);

            Response resp = new Response();

            try
            {
                byte[] response = client.DownloadData("https://www.zalbevia.com/auth/check_user_details.php?" + "product=" + Uri.EscapeDataString(Product) + "&username=" + Uri.EscapeDataString(Username) + "&password=" + Uri.EscapeDataString(Password));

                ContentType ctype = new ContentType(client.ResponseHeaders[HttpResponseHeader.ContentType]);

                if (ctype.CharSet == null)
                    ctype.CharSet = "UTF-8";

                resp.Message = Encoding.GetEncoding(ctype.CharSet).GetString(response);
            }
            catch (Exception ex)
            {
                resp.Status = "ERROR";
                resp.Error = ex.Message;
            }

            return resp;
        }

        /// <summary>
        /// Uri.EscapeDataString throws on null, so a null name or e-mail surfaces as an ERROR
        /// response rather than an exception.
        /// </summary>
        public Response SetUserDetails(string Username, string Password, string Product,string FirstName, string LastName, string eMail)
        {
            CSWebClient client = new CSWebClient(10000);

            Response resp = new Response();

            try
            {
                byte[] response = client.DownloadData("https://www.zalbevia.com/auth/update_user_details.php?" + "product=" + Uri.EscapeDataString(Product) + "&username=" + Uri.EscapeDataString(Username) + "&password=" + Uri.EscapeDataString(Password) + "&firstname=" + Uri.EscapeDataString(FirstName) + "&lastname=" + Uri.EscapeDataString(LastName) + "&email=" + Uri.EscapeDataString(eMail));

                ContentType ctype = new ContentType(client.ResponseHeaders[HttpResponseHeader.ContentType]);

                if (ctype.CharSet == null)
                    ctype.CharSet = "UTF-8";

                resp.Message = Encoding.GetEncoding(ctype.CharSet).GetString(response);
            }
            catch (Exception ex)
            {
                resp.Status = "ERROR";
                resp.Error = ex.Message;
            }

            return resp;
        }

        /// <summary>
        /// Takes the same steps as Login plus Transfer, which is appended as a plain integer that
        /// needs no escaping.
        /// </summary>
        public Response Update(string Username, string Password, int Transfer, string Product)
        {
            string Serial = Get_Serial(Product);

            CSWebClient client = new CSWebClient(10000);

            Response resp = new Response();

            try
            {
                byte[] response = client.DownloadData("https://www.zalbevia.com/auth/update.php?" + "product=" + Uri.EscapeDataString(Product) + "&username=" + Uri.EscapeDataString(Username) + "&password=" + Uri.EscapeDataString(Password) + "&serial=" + Uri.EscapeDataString(Serial) + "&transfer=" + Transfer + "&os=" + Uri.EscapeDataString(Environment.OSVersion.ToString()));

                ContentType ctype = new ContentType(client.ResponseHeaders[HttpResponseHeader.ContentType]);

                if (ctype.CharSet == null)
                    ctype.CharSet = "UTF-8";

                resp.Message = Encoding.GetEncoding(ctype.CharSet).GetString(response);
            }
            catch (Exception ex)
            {
                resp.Status = "ERROR";
                resp.Error = ex.Message;
            }

            return resp;
        }

        public string Get_Serial(string Product)
        {
            string key;

            // An 8-byte pointer means a 64-bit process, which then uses the explicit Wow6432Node
            // path.
            if (8 == IntPtr.Size)
                key = @"Software\Wow6432Node\ZalbeVia\" + Product;
            else
                key = @"Software\ZalbeVia\" + Product;

            RegistryKey reg = Registry.CurrentUser.OpenSubKey(key);
            
            // When the key or its Serial value is missing, a new serial is created and persisted,
            // so later calls reuse it.
            if (reg != null && reg.GetValue("Serial") != null)
            {
                return reg.GetValue("Serial").ToString();
            }
            else
            {
                return Set_Serial(Product);
            }
        }

        public string Set_Serial(string Product)
        {
            string key;

            // This must match Get_Serial's path choice, or a later read would miss the value
            // written here.
            if (8 == IntPtr.Size)
                key = @"Software\Wow6432Node\ZalbeVia\" + Product;
            else
                key = @"Software\ZalbeVia\" + Product;

            // CreateSubKey opens the key for writing and creates it if needed, so any existing
            // Serial is overwritten.
            RegistryKey reg = Registry.CurrentUser.CreateSubKey(key);

            // When the key cannot be created, the result is an empty string, and Login and Update
            // then send an empty serial.
            if (reg != null)
            {
                string Serial = Create_Serial();

                reg.SetValue("Serial", Serial);

                return Serial;
            }
            else
                return "";
        }

        public string Create_Serial()
        {
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
            {
                // Joins five random numbers of 5, 4, 3, 2 and 1 digits, none with a leading zero,
                // into a 15-digit string. For example, 48213, 7055, 391, 62 and 8 give
                // 482137055391628.
                return Next(rnd, 10000, 100000).ToString() + Next(rnd, 1000, 10000).ToString() + Next(rnd, 100, 1000).ToString() + Next(rnd, 10, 100).ToString() + Next(rnd, 1, 10).ToString();
            }
        }

        private static int Next(RandomNumberGenerator rnd, int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            rnd.GetBytes(bytes);
            uint value = BitConverter.ToUInt32(bytes, 0);
            // Maps four random bytes into [minValue, maxValue). For example, value 123456 with the
            // range 10 to 100 gives 10 + 123456 % 90 = 76.
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }
    }
}
