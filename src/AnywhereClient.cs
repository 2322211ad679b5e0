/*
 * Wraps an HTTP API reached at the configured APIHost. GetToken posts password-grant credentials
 * to /Token and caches the returned token in the shared static AccessTokenMemory, and the
 * conference methods call it first, send a Bearer request and deserialize the JSON reply. The
 * cache is filled only by a successful token call and cleared by any failed GetConference,
 * CreateConference or DeleteConference call, so the next call re-authenticates. In every method
 * but GetSingleConference, failures are logged and turned into null, or into a token whose
 * access_token is null, instead of being thrown. Each method creates and disposes its own
 * HttpClient in a using block.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using TALRETRA.LDAPSync.APIClass;
using TALRETRA.LDAPSync.Helpers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Text;

namespace TALRETRA.LDAPSync
{
    public class AnywhereClient
    {
        /// <summary>
        /// Read once when the class is first used. Every endpoint is this value plus a path
        /// beginning with a slash, such as "/Token", so a trailing slash here would produce a
        /// doubled slash.
        /// </summary>
        public static string BaseURL = ConfigurationManager.AppSettings["APIHost"];

        /// <summary>
        /// Returns the cached token whenever AccessTokenMemory.access_token is set, without looking
        /// at expires_in. Otherwise it authenticates and, on success, copies all three fields into
        /// the cache before returning them.
        /// </summary>
        public static async Task<AccessToken> GetToken()
        {
            //if access token has no value reauthenticate
            if (AccessTokenMemory.access_token == null)
            {
                var passPhrase = "<PASSPHRASE>";
                string clientId = ConfigurationManager.AppSettings["AAUser"];
                // The AAPassword setting is stored encrypted and is decrypted here with the
                // passphrase above through Helpers.Encrypt; the plain secret is then sent as the
                // password field.
                string clientSecret= Helpers.Encrypt.DecryptString(ConfigurationManager.AppSettings["AAPassword"], passPhrase);

                var credentials = String.Format("{0}:{1}", clientId, clientSecret);
                using (var client = new HttpClient())
                {
                    try
                    {
                        #region NLOG QUERY
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        var requestData = new List<KeyValuePair<string, string>>();
                        // The request is a password grant sent as form-urlencoded fields:
                        // grant_type, username and password.
                        requestData.Add(new KeyValuePair<string, string>("grant_type", "password"));
                        requestData.Add(new KeyValuePair<string, string>("username", clientId));
                        requestData.Add(new KeyValuePair<string, string>("password", clientSecret));
                        var requestBody = new FormUrlEncodedContent(requestData);

                        var request = await client.PostAsync(BaseURL + "/Token", requestBody);

                        if (request.IsSuccessStatusCode)
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            AccessToken accessToken = JsonConvert.DeserializeObject<AccessToken>(response);
                            // Only this success path writes the shared cache, so a failed attempt
                            // leaves access_token null and the next call tries again.
                            AccessTokenMemory.access_token = accessToken.access_token;
                            AccessTokenMemory.expires_in = accessToken.expires_in;
                            AccessTokenMemory.token_type = accessToken.token_type;
                            return accessToken;
                        }
                        else
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            // The error body is parsed as JSON with error and error_description
                            // fields. If it cannot be parsed, or parses to null, the resulting
                            // exception falls to the catch below, which returns the same empty
                            // token.
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            LoggingHelper.logger.Info("Unable to retrieve Token | " + request.StatusCode + " " + error.error + ":" + error.error_description);
                            
                            if (error.error == "invalid_grant")
                            {
                                // On invalid_grant the thread is blocked for 72000 ms (72 seconds)
                                // with Thread.Sleep, not awaited, before the empty token is
                                // returned, so the caller waits that long before it can try again.
                                int pauseTime = 72000;                                
                                System.Threading.Thread.Sleep(pauseTime);
                            }                            
                            // Callers in this class test only access_token for null to detect
                            // failure.
                            return new AccessToken { access_token = null, expires_in = 0, token_type = null };
                        }                     

                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.logger.Info("Unable to retrieve Token | " + ex.Message);
                        return (new AccessToken { access_token = null, expires_in = 0, token_type = null });
                    }
                    #endregion
                }
            }
            // Cache hit: a new AccessToken is built from the stored fields, so callers never hold
            // a reference into AccessTokenMemory.
            return (
                new AccessToken
                {
                    access_token = AccessTokenMemory.access_token,
                    expires_in = AccessTokenMemory.expires_in,
                    token_type = AccessTokenMemory.token_type
                });
        }

        /// <summary>
        /// Fetches the full conference list as a List&lt;GetConference&gt;, or null on any failure.
        /// </summary>
        public static async Task<List<GetConference>> GetConference()
        {
            // .Result blocks until GetToken finishes. A null access_token means authentication
            // failed, and the method returns null without sending a request.
            if (GetToken().Result.access_token != null)
            {
                using (var client = new HttpClient())
                {
                    try
                    {
                        #region NLOG QUERY
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // GetToken is called a second time for the header; because the first call
                        // filled the cache, this one returns the cached token without a network
                        // request.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetToken().Result.access_token);
                        var request = await client.GetAsync(BaseURL + "/api/client/v1/conference");

                        if (request.IsSuccessStatusCode)
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            //Use this if getting all rooms
                            var confRooms = JsonConvert.DeserializeObject<List<GetConference>>(response);
                            return confRooms;
                        }
                        else if (request.StatusCode == System.Net.HttpStatusCode.Unauthorized) // catch unauthorized error
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            LoggingHelper.logger.Info("Unable to retrieve Conferences | " + request.StatusCode + " " + error.error + ":" + error.error_description +" "+ error.message);
                            AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                            return null;
                        }
                        else
                        {
                            // Any other non-success status is handled like 401, including clearing
                            // the token, so a server error also forces re-authentication on the
                            // next call.
                            var response = await request.Content.ReadAsStringAsync();
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            LoggingHelper.logger.Info("Unable to retrieve Conferences | " + request.StatusCode + " " + error.error + ":" + error.error_description + " " + error.message);
                            AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                            return null;
                        }                        
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.logger.Info("Unable to retrieve Conferences | " + ex.Message);
                        AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                        return null;
                    }
                    #endregion
                }
            }
            // Null here and on every failure path, so the caller cannot tell an authentication
            // failure from a request failure by the return value alone.
            return null;
        }

        /// <summary>
        /// Posts the given conference as JSON and returns the server's reply parsed back into the
        /// same type. It follows the same token check, Bearer header and failure handling as
        /// GetConference.
        /// </summary>
        public static async Task<CreateConference> CreateConference(CreateConference conference)
        {
            if (GetToken().Result.access_token != null)
            {
                using (var client = new HttpClient())
                {
                    try
                    {
                        string url = BaseURL + "/api/client/v1/conference";
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetToken().Result.access_token);

                        //data transfered in byte
                        string myContent = JsonConvert.SerializeObject(conference);
                        var buffer = System.Text.Encoding.UTF8.GetBytes(myContent);
                        // The JSON is sent as raw UTF-8 bytes. ByteArrayContent carries no content
                        // type of its own, so application/json is set on the content headers; the
                        // Accept header above covers only the response.
                        var byteContent = new ByteArrayContent(buffer);
                        byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        //Get response from API
                        var request = await client.PostAsync(url, byteContent);
                        
                        if (request.IsSuccessStatusCode)
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            var conferenceModel = JsonConvert.DeserializeObject<CreateConference>(response);
                            return conferenceModel;
                        }
                        else if (request.StatusCode == System.Net.HttpStatusCode.Unauthorized) // catch unauthorized error
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            LoggingHelper.logger.Info("Unable to create Conferences | " + request.StatusCode + " " + error.error + ":" + error.error_description + " " + error.message);
                            AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                            return null;
                        }
                        else
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            // Unlike the 401 branch, this log line also appends the raw response
                            // body.
                            LoggingHelper.logger.Info("Unable to create Conferences | " + request.StatusCode + " " + error.error + ":" + error.error_description + " " + error.message + response);
                            AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.logger.Info("Unable to create Conferences | " + ex.Message);
                        // Clears the token just as the status-code branches do, so a timeout or
                        // parse error also forces a fresh token on the next call.
                        AccessTokenMemory.access_token = null;
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends DELETE for one conference by numeric id, for example id 42 targets BaseURL +
        /// "/api/client/v1/conference/42", and parses the reply body as a CreateConference. Token
        /// and failure handling match CreateConference.
        /// </summary>
        public static async Task<CreateConference> DeleteConference(int id)
        {
            if (GetToken().Result.access_token != null)
            {
                using (var client = new HttpClient())
                {
                    try
                    {
                        string url = BaseURL + "/api/client/v1/conference/" + id;
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetToken().Result.access_token);

                        //Get response from API
                        var request = await client.DeleteAsync(url);

                        if (request.IsSuccessStatusCode)
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            // If a successful reply has an empty body, DeserializeObject returns
                            // null, so a successful delete can also yield null.
                            var conferenceModel = JsonConvert.DeserializeObject<CreateConference>(response);
                            return conferenceModel;
                        }
                        else if (request.StatusCode == System.Net.HttpStatusCode.Unauthorized) // catch unauthorized error
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            LoggingHelper.logger.Info("Unable to delete Conferences | " + request.StatusCode + " " + error.error + ":" + error.error_description + " " + error.message);
                            AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                            return null;
                        }
                        else
                        {
                            var response = await request.Content.ReadAsStringAsync();
                            var error = JsonConvert.DeserializeObject<ErrorMessage>(response);
                            LoggingHelper.logger.Info("Unable to delete Conferences | " + request.StatusCode + " " + error.error + ":" + error.error_description + " " + error.message + response);
                            AccessTokenMemory.access_token = null; //reset access token so a new accesstoken will be taken
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.logger.Info("Unable to delete Conferences | " + ex.Message);
                        AccessTokenMemory.access_token = null;
                        return null;
                    }
                }
            }
            return null;
        }



        /// <summary>
        /// Sends a GET carrying an empty JSON body and parses a single GetConference. Unlike the
        /// other methods, it adds no Accept or Authorization header, does not call GetToken and has
        /// no try/catch, so transport and parse exceptions reach the caller.
        /// </summary>
        public  static async Task<GetConference> GetSingleConference()
        {
            using (var client = new HttpClient())
            {
                HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, "myUrl");
                // StringContent with an empty string still attaches a Content-Type of
                // application/json with a utf-8 charset to the request.
                httpRequest.Content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");

                var response = await client.SendAsync(httpRequest);

                if (response.IsSuccessStatusCode)
                {
                    string result = await response.Content.ReadAsStringAsync();
                    GetConference rootResult = JsonConvert.DeserializeObject<GetConference>(result);
                    return rootResult;
                }

                else
                {
                    // Any non-success status yields null with nothing logged and the token cache
                    // left untouched.
                    return null;
                }
            }

       

        }
    }
}
