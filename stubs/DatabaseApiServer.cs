// Stand-in for the product's DatabaseAPI (stub): a small HTTP server on 127.0.0.1 that answers
// POST /SdlVenue/GetVenueNamesFromSHD (a JSON array of venue ids) with "id,name" for each id found
// in the SdlVenues table of the database it is given.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Npgsql;

namespace Stubs
{
    public sealed class DatabaseApiServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mConnectionString;

        /// <summary>The address to give CommunicationWrapper, e.g. http://127.0.0.1:5123.</summary>
        public string BaseAddress { get; }

        public DatabaseApiServer(string pConnectionString)
        {
            mConnectionString = pConnectionString;
            TcpListener lFree = new TcpListener(IPAddress.Loopback, 0);
            lFree.Start();
            int lPort = ((IPEndPoint)lFree.LocalEndpoint).Port;
            lFree.Stop();
            BaseAddress = "http://127.0.0.1:" + lPort;
            mListener.Prefixes.Add(BaseAddress + "/");
            mListener.Start();
            Task.Run(serve);
        }

        private async Task serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext lContext;
                try
                {
                    lContext = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string lAnswer = "[]";
                lContext.Response.StatusCode = 404;
                if (lContext.Request.HttpMethod == "POST" && lContext.Request.Url.AbsolutePath == "/SdlVenue/GetVenueNamesFromSHD")
                {
                    int[] lIds = JsonConvert.DeserializeObject<int[]>(new StreamReader(lContext.Request.InputStream).ReadToEnd()) ?? new int[0];
                    lAnswer = JsonConvert.SerializeObject(venueNames(lIds));
                    lContext.Response.StatusCode = 200;
                }
                byte[] lBytes = Encoding.UTF8.GetBytes(lAnswer);
                lContext.Response.ContentType = "application/json";
                await lContext.Response.OutputStream.WriteAsync(lBytes, 0, lBytes.Length);
                lContext.Response.Close();
            }
        }

        private string[] venueNames(int[] pIds)
        {
            using (NpgsqlConnection lConnection = new NpgsqlConnection(mConnectionString))
            using (NpgsqlCommand lCommand = new NpgsqlCommand("SELECT VenueID, Name FROM SdlVenues WHERE VenueID = ANY(@Ids) ORDER BY VenueID", lConnection))
            {
                lCommand.Parameters.AddWithValue("Ids", pIds.Distinct().ToArray());
                lConnection.Open();
                using (NpgsqlDataReader lReader = lCommand.ExecuteReader())
                {
                    System.Collections.Generic.List<string> lNames = new System.Collections.Generic.List<string>();
                    while (lReader.Read())
                    {
                        lNames.Add(lReader.GetInt32(0) + "," + lReader.GetString(1));
                    }
                    return lNames.ToArray();
                }
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
