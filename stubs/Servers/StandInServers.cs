// Stand-in for the servers the project talks to, which can't be had here: the ElbeRex ad server
// (Wombat's sessions, ads, banner images and clicks), the Smaato ad server (Wombat.SOMAWP7) and the
// leaderboard (Salad.HighScoreManager), which keeps the scores it is sent in memory. One small HTTP
// server on 127.0.0.1 answers them from the requests it gets and prints each one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public sealed class StandInServers : IDisposable
    {
        // Width and height of each Wombat CustomType, by its number (Regular480x80 is 1).
        static readonly int[][] AdSizes =
        {
            new[] { 480, 80 }, new[] { 480, 80 }, new[] { 480, 80 }, new[] { 200, 200 }, new[] { 200, 200 },
            new[] { 200, 200 }, new[] { 200, 200 }, new[] { 250, 80 }, new[] { 728, 90 }, new[] { 500, 130 },
            new[] { 300, 250 }, new[] { 292, 60 }, new[] { 250, 250 }, new[] { 250, 125 }, new[] { 160, 600 },
            new[] { 200, 200 }, new[] { 300, 600 },
        };

        readonly HttpListener listener = new HttpListener();
        readonly ConcurrentDictionary<long, bool> sessions = new ConcurrentDictionary<long, bool>();
        long lastSession = 1000;
        int clicks;
        int somaBeacons;
        readonly List<Score> scores = new List<Score>();

        sealed class Score
        {
            public string Game, PlayerId, Name;
            public int Value;
            public DateTime Time;
        }

        public StandInServers(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>The networks an ad request falls back to, in order, when its cap names them.</summary>
        public List<string> Fallback { get; set; } = new List<string>();
        public string PubcenterApplication { get; set; } = "test_client";
        public string PubcenterAdUnit { get; set; } = "Image480_80";
        public string InneractiveAppKey { get; set; } = "test_app_key";
        public int SomaPublisher { get; set; } = 1;
        public int SomaAdspace { get; set; } = 1;
        /// <summary>Answers every ad request with "ads hidden".</summary>
        public bool HideAds { get; set; }
        /// <summary>Refuses every session request (HTTP 503), as a server that is down.</summary>
        public bool RefuseSessions { get; set; }
        /// <summary>Refuses every leaderboard request (HTTP 503), as a server that is down.</summary>
        public bool LeaderboardDown { get; set; }

        public int Clicks { get { return clicks; } }
        public int SomaBeacons { get { return somaBeacons; } }
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Start()
        {
            listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            listener.Close();
        }

        async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            Requests.Enqueue(path + request.Url.Query);
            Console.WriteLine(request.HttpMethod + " " + path + request.Url.Query);
            try
            {
                if (path == "/session")
                    Session(context);
                else if (path == "/adrequest")
                    AdRequest(context);
                else if (path.StartsWith("/banner/"))
                    Send(context, "image/png", Banner(path.Substring("/banner/".Length)));
                else if (path.StartsWith("/click/"))
                {
                    Interlocked.Increment(ref clicks);
                    Text(context, "clicked " + path.Substring("/click/".Length));
                }
                else if (path == "/soma")
                    SomaAd(context);
                else if (path == "/soma/image.png")
                    Send(context, "image/png", Png(300, 50));
                else if (path == "/soma/beacon")
                {
                    Interlocked.Increment(ref somaBeacons);
                    Text(context, "");
                }
                else if (LeaderboardDown && (path == "/scores" || path == "/scoresubmit"))
                    Status(context, 503);
                else if (path == "/scores")
                    Scores(context);
                else if (path == "/scoresubmit")
                    SubmitScore(context);
                else
                    Status(context, 404);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                Status(context, 500);
            }
        }

        void Session(HttpListenerContext context)
        {
            if (RefuseSessions)
            {
                Status(context, 503);
                return;
            }
            long session = Interlocked.Increment(ref lastSession);
            sessions[session] = true;
            Text(context, "session:" + session + "\npubcenterappid:" + PubcenterApplication + "\npubcenteradunitid:" + PubcenterAdUnit + "\n");
        }

        /// <summary>
        /// An unknown session is an error. A standard banner (type 1) whose cap names networks of
        /// the fallback list gets that list with their keys; otherwise it gets a banner (type 3).
        /// Other ad types get a banner to show in a standard one's place (type 4).
        /// </summary>
        void AdRequest(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            long session;
            int type;
            if (!long.TryParse(query["session"], out session) || !sessions.ContainsKey(session))
            {
                Text(context, "error:unknown session " + query["session"] + "\n");
                return;
            }
            if (HideAds)
            {
                Text(context, "type:2\n");
                return;
            }
            int.TryParse(query["type"], out type);
            var cap = (query["cap"] ?? "").Split(',');
            var fallback = Fallback.Where(cap.Contains).ToList();
            if (type == 1 && fallback.Count > 0)
            {
                Text(context, "type:1\nfallback:" + string.Join(",", fallback) + "\ninneractiveappkey:" + InneractiveAppKey
                    + "\nsomapublisherid:" + SomaPublisher + "\nsomaadspaceid:" + SomaAdspace + "\n");
                return;
            }
            int[] size = AdSizes[type >= 0 && type < AdSizes.Length ? type : 0];
            Text(context, "type:" + (type == 1 ? 3 : 4) + "\nimage:" + BaseUrl + "/banner/" + size[0] + "x" + size[1] + ".png\nurl:"
                + BaseUrl + "/click/" + session + "-" + query["nonce"] + "\n");
        }

        /// <summary>A banner of two pages, one above the other, each of the size asked for.</summary>
        static byte[] Banner(string name)
        {
            string[] size = Path.GetFileNameWithoutExtension(name).Split('x');
            return Png(int.Parse(size[0]), 2 * int.Parse(size[1]));
        }

        /// <summary>An unknown publisher or ad space is an error; otherwise an ad with its image,
        /// click address and beacon.</summary>
        void SomaAd(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            if (query["pub"] != SomaPublisher.ToString() || query["adspace"] != SomaAdspace.ToString())
            {
                Text(context, "errorcode:42\nerror:unknown publisher or ad space\n");
                return;
            }
            Text(context, "image:" + BaseUrl + "/soma/image.png\nurl:" + BaseUrl + "/click/soma\nbeacon:" + BaseUrl + "/soma/beacon\n");
        }

        /// <summary>
        /// Keeps a submitted score if its check is the one the game computes from it.
        /// </summary>
        void SubmitScore(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Console.WriteLine("  " + body);
            var form = System.Web.HttpUtility.ParseQueryString(body);
            int value;
            long check;
            if (!int.TryParse(form["score"], out value) || !long.TryParse(form["check"], out check) || check != value * 553105253L % 353868013L)
            {
                context.Response.StatusCode = 400;
                Text(context, "error:bad score\n");
                return;
            }
            lock (scores)
                scores.Add(new Score { Game = form["game"], PlayerId = form["playerid"], Name = form["name"], Value = value, Time = DateTime.Now });
            Text(context, "ok\n");
        }

        /// <summary>Each player's best score in a game, best first; weekly counts the last seven days.</summary>
        List<Score> Board(string game, bool weekly)
        {
            lock (scores)
            {
                return scores.Where(s => s.Game == game && (!weekly || s.Time > DateTime.Now.AddDays(-7)))
                    .GroupBy(s => s.PlayerId).Select(g => g.OrderByDescending(s => s.Value).First())
                    .OrderByDescending(s => s.Value).ThenBy(s => s.Time).ToList();
            }
        }

        /// <summary>
        /// mode=rank answers a player's high score, games played and ranks. Otherwise "top:N" and
        /// the rows "rank|playerId|name|score" from N (the player's own row when a player is named).
        /// </summary>
        void Scores(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string game = query["game"], player = query["playerid"];
            var text = new StringBuilder();
            if (query["mode"] == "rank")
            {
                List<Score> played;
                lock (scores)
                    played = scores.Where(s => s.Game == game && s.PlayerId == player).ToList();
                if (played.Count == 0)
                {
                    Text(context, "error:unknown player\n");
                    return;
                }
                int weekly = Board(game, true).FindIndex(s => s.PlayerId == player);
                text.Append("highScore:").Append(played.Max(s => s.Value)).Append('\n');
                text.Append("gamesPlayed:").Append(played.Count).Append('\n');
                text.Append("weeklyRank:").Append(weekly < 0 ? -1 : weekly + 1).Append('\n');
                text.Append("alltimeRank:").Append(Board(game, false).FindIndex(s => s.PlayerId == player) + 1).Append('\n');
                Text(context, text.ToString());
                return;
            }

            List<Score> board = Board(game, query["mode"] == "weekly");
            if (board.Count == 0)
            {
                Text(context, "error:no scores yet\n");
                return;
            }
            int top, count;
            int.TryParse(query["top"], out top);
            if (!int.TryParse(query["count"], out count))
                count = 10;
            if (player != null && board.Any(s => s.PlayerId == player))
                top = board.FindIndex(s => s.PlayerId == player);
            text.Append("top:").Append(top).Append('\n');
            for (int i = top; i < Math.Min(board.Count, top + count); i++)
                text.Append(i + 1).Append('|').Append(board[i].PlayerId).Append('|').Append(board[i].Name).Append('|').Append(board[i].Value).Append('\n');
            Text(context, text.ToString());
        }

        static void Text(HttpListenerContext context, string text)
        {
            Send(context, "text/plain", Encoding.UTF8.GetBytes(text));
        }

        static void Send(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static void Status(HttpListenerContext context, int status)
        {
            context.Response.StatusCode = status;
            context.Response.Close();
        }

        /// <summary>A blank placeholder image: a PNG of one plain grey.</summary>
        static byte[] Png(int width, int height)
        {
            var raw = new MemoryStream();
            var row = new byte[1 + 3 * width];
            for (int i = 1; i < row.Length; i++)
                row[i] = 0xC8;
            for (int y = 0; y < height; y++)
                raw.Write(row, 0, row.Length);
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                raw.WriteTo(zlib);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new MemoryStream();
            header.Write(BigEndian(width));
            header.Write(BigEndian(height));
            header.Write(new byte[] { 8, 2, 0, 0, 0 });
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian(data.Length));
            png.Write(typeAndData);
            png.Write(BigEndian((int)Crc32(typeAndData)));
        }

        static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
