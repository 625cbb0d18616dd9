using System.IO;
using System.Net;
using Newtonsoft.Json;
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
    public partial class BannerApi
    {
        /// For a statistic the parsed answer is left in jsonObj. For a banner config the body is an
        /// array of banners: it fills BannerArray and sets hasBanner. A body that is no such JSON
        /// leaves hasBanner false.
        private void BuildJsonBanner(HttpWebResponse response, bool isForStatistic)
        {
            using (response)
            using (var reader = new JsonTextReader(new StreamReader(response.GetResponseStream())))
            {
                try
                {
                    if (isForStatistic)
                    {
                        jsonObj = serializer.Deserialize(reader);
                        return;
                    }

                    var banners = serializer.Deserialize<Banner[]>(reader);
                    if (banners == null)
                    {
                        Log(LogType.Warning, "Banner config is empty.");
                        return;
                    }

                    foreach (var banner in banners)
                    {
                        banner.BannerApi = this;
                    }

                    BannerArray = banners;
                    hasBanner = true;
                }
                catch (JsonException ex)
                {
                    Log(LogType.Warning, "Unable to read Json response. Exception: {0}", ex);
                }
            }
        }
    }
}
