// Stand-in for the banner service, an ad service that can't be had here. The banner code reaches
// it through the standard HTTP proxy setting, so it answers for any host name. It serves the
// banners of a data file (read again on each request), a blank placeholder PNG for each banner
// image, and appends the statistics it is sent to statistics.log beside the data file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

public static class BannerService
{
    private const string TransparentBannerId = "dae48278-181c-4277-918f-2c0768fa1f27";

    /// Arguments: the port (18080) and the data file (banners.json beside the program).
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 18080;
        var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "banners.json");
        Start(port, dataFile);
        Console.WriteLine("Banner service stand-in on port {0}, serving {1}", port, dataFile);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string dataFile)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://+:" + port + "/");
        listener.Start();
        new Thread(() => Serve(listener, dataFile)) { IsBackground = true }.Start();
        return listener;
    }

    private static void Serve(HttpListener listener, string dataFile)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (HttpListenerException)
            {
                return;
            }

            using (var response = context.Response)
            {
                var answer = Answer(context.Request, dataFile);
                if (answer == null) response.StatusCode = 404;
                else response.OutputStream.Write(answer, 0, answer.Length);
            }
        }
    }

    private static byte[] Answer(HttpListenerRequest request, string dataFile)
    {
        var path = request.Url.AbsolutePath;
        var body = new StreamReader(request.InputStream).ReadToEnd();
        Console.WriteLine("Banner service: {0} {1} {2}", request.HttpMethod, path, body);

        var banners = JsonNode.Parse(File.ReadAllText(dataFile)).AsArray();
        if (request.HttpMethod == "GET") return Image(path, banners);

        var success = Encoding.UTF8.GetBytes("[{\"Success\": true}]");
        switch (path)
        {
            case "/api/Banner/GetBanners":
                return Encoding.UTF8.GetBytes(GetBanners(JsonNode.Parse(body), banners, "http://" + request.UserHostName).ToJsonString());
            case "/api/Statistic":
                File.AppendAllLines(LogFile(dataFile), new[] { body });
                return success;
            case "/api/Statistic/Multiple":
                File.AppendAllLines(LogFile(dataFile), JsonNode.Parse(body).AsArray().Select(statistic => statistic.ToJsonString()));
                return success;
            default:
                return null;
        }
    }

    /// The first NumberOfBanners banners of the data file, and the transparent placeholder
    /// banner where it stands, each with the URL of its image at the asked size unless the data
    /// file gives it one.
    private static JsonArray GetBanners(JsonNode request, JsonArray banners, string host)
    {
        var count = (int)request["NumberOfBanners"];
        var size = request["BannerWidth"] + "x" + request["BannerHeight"];
        var result = new JsonArray();
        foreach (var banner in banners)
        {
            var id = (string)banner["BannerId"];
            if (id != TransparentBannerId && count-- <= 0) continue;

            var answer = banner.DeepClone();
            if (answer["BannerUrl"] == null) answer["BannerUrl"] = host + "/banners/" + id + "/" + banner["Version"] + "/" + size + ".png";
            result.Add(answer);
        }

        return result;
    }

    /// /banners/ID/VERSION/WIDTHxHEIGHT.png: a blank PNG of a size that the banner code asks for.
    private static byte[] Image(string path, JsonArray banners)
    {
        var parts = path.Split('/');
        if (parts.Length != 5 || parts[1] != "banners" || !banners.Any(banner => (string)banner["BannerId"] == parts[2])) return null;

        var image = Path.Combine(AppContext.BaseDirectory, "images", parts[4]);
        return File.Exists(image) ? File.ReadAllBytes(image) : null;
    }

    private static string LogFile(string dataFile)
    {
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "statistics.log");
    }
}
