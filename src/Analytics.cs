using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;

namespace HTTP2GA
{
    /// <summary>
    /// Builds classic tracking-pixel GET requests; each report method overwrites the shared host,
    /// account, language and hash fields before use, so one instance should not serve two reports
    /// at once.
    /// </summary>
    class Analytics
    {
        const string s_utmwv = "5.2.9"; //用戶端版本
        string s_utmhn = "www.app-tracking.example"; //Domain
        string s_utmac = "UA-XXXXXXXX"; //GA account

        string s_utmul = "zh-tw"; //語系

        const string s_utms = "1"; //此request中指拜訪次數
        const string s_utmr = "0"; //參考網址
        const string s_utmp = "/"; //拜訪網址
        const int c_session = 1;
        const int c_source = 1;

        string s_utme = "AppName";
        string s_pos = "Upper Panel";
        string c_domain_hash = "84097795";    //用domainhash()take
        
        //GA用戶端產生器
        public async void NewGenerator(string AppName,int type,string host,string account,int position)
        {
            try
            {
                s_utmhn = host;
                s_utmac = account;

                //產生URI
                StringBuilder strUrl = new StringBuilder();
                strUrl.Append("http://www.google-analytics.com/__utm.gif");

                StringBuilder strUtmcc = new StringBuilder();

                strUrl.Append("?utmwv=" + s_utmwv);
                strUrl.Append("&utms=" + s_utms);

                // Seeded from a fresh GUID hash so that two calls made within the same clock tick
                // still get different cache-busting numbers in utmn (0 to 1999999999).
                Random rndNum = new Random((Guid.NewGuid()).GetHashCode());
                strUrl.Append("&utmn=" + rndNum.Next(0, 2000000000));
                strUrl.Append("&utmhn=" + s_utmhn);
                // Only types 1 and 2 change the event text; any other type keeps whatever s_utme
                // the previous call left behind.
                switch (type)
                {
                    case 1:
                        s_utme = "AppName";
                        break;
                    case 2:
                        s_utme = "AlririoExplorer";
                        AppName = "First Time Launch";
                        break;
                }
                strUrl.Append("&utme=8(" + type + "!" + s_utme + ")9(" + type + "!" + Uri.EscapeDataString(AppName) + ")");
                s_utmul = CultureInfo.CurrentCulture.ToString(); //語系
                strUrl.Append("&utmul=" + s_utmul);
                strUrl.Append("&utmr=" + s_utmr);
                strUrl.Append("&utmp=" + s_utmp);
                strUrl.Append("&utmac=" + s_utmac);
                //domain hash
                c_domain_hash = domainhash();
                //UTMCC Format
                strUtmcc.Append("&utmcc=" + "__utma=" + c_domain_hash);
                Random User = new Random((Guid.NewGuid()).GetHashCode());
                strUtmcc.Append("." + User.Next(0, 2000000000));
                //UTMCC上次造訪時間
                IFormatProvider culture = CultureInfo.InvariantCulture;
                // Epoch reference for the cookie timestamps; parsed in the invariant culture, as the
                // user's calendar may not be Gregorian.
                DateTime dt1 = DateTime.ParseExact("19700101000000", "yyyyMMddHHmmss", culture);
                DateTime dt2 = DateTime.UtcNow;
                TimeSpan ts1 = new TimeSpan(dt1.Ticks);
                TimeSpan ts2 = new TimeSpan(dt2.Ticks);
                // Duration() makes the span positive, so the three visit times are whole seconds
                // since 1970 as an int, which fits until early 2038.
                TimeSpan ts = ts2.Subtract(ts1).Duration();
                //UTMCC Format
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + c_session + ";");
                //UTMCC Format
                strUtmcc.Append("+__utmz=" + c_domain_hash);
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + c_source);
                strUtmcc.Append("." + c_source);
                //Access Path
                strUtmcc.Append(".utmcsr=(direct)|utmccn=(direct)|utmcmd=(none)");
                //position
                strUtmcc.Append(";+__utmv=" + c_domain_hash);
                // Positions other than 2 and 3 keep the previous s_pos, which starts as "Upper
                // Panel".
                switch (position)
                {
                    case 2:
                        s_pos = "Upper Panel";
                        break;
                    case 3:
                        s_pos = "Your Apps";
                        break;
                }
                strUtmcc.Append("." + s_pos + ";");
                strUtmcc.Append("&utmu=q~");

                strUrl.Append(strUtmcc.ToString());
                try
                {
                    //設定request
                    using (var Client = new HttpClient())
                    using (var request = new HttpRequestMessage(HttpMethod.Get, strUrl.ToString()))
                    //發送Request
                    await Client.SendAsync(request);
                }
                catch (Exception e)
                {
                    string err = e.ToString();
                    Console.WriteLine(err);
                }
            }
            catch (Exception e)
            {
                String err = e.ToString();
                Console.WriteLine(err);
            }
        }

        //產生UTME的Domain hash，其中c_domain_hash是c語言中的演算法，轉成c#需要修改較多格式
        //ex:i = c_domain_hash(APP name)
        public String domainhash()
        {
            int c;
            int hash = 0;
            int g = 0;

            for (int i = s_utmhn.Length - 1; i >= 0; i--)
            {   
                c = charCodeAt(i, s_utmhn);
                hash = ((int)Math.Pow(2, 6) * hash & 0xfffffff) + c + (c << 14);

                g = hash & 0xfe00000;
                if (g != 0)
                {
                    hash ^= g / (int)Math.Pow(2, 21);
                }
            }
            return hash.ToString();
        }

        //在一個字串裡                            
        public int charCodeAt(int n, String str)
        {
            // The UTF-16 code of the character at n, as JavaScript's charCodeAt gives it.
            return str[n];
        }

        //產生GA user的資料
        public async void ALUGAReport(string Level_1_Name, string Level_2_Name, string Level_3_UserDefineName, int key, string host, string account)  //自定事件
        {
            //讀取key值ex:int key=1
            //Level1:	應用程式名稱Name
            //Level2:	Active key ex:"9","13"
            //Level3:	UserGuid

            //此處看需求至少需要一個資訊
            
            try
            {
                s_utmhn = host;
                s_utmac = account;

                //產生URI
                StringBuilder strUrl = new StringBuilder();
                strUrl.Append("http://www.google-analytics.com/__utm.gif");
                   StringBuilder strUtmcc = new StringBuilder();

                strUrl.Append("?utmwv=" + s_utmwv);
                strUrl.Append("&utms=" + s_utms);
                Random rndNum = new Random((Guid.NewGuid()).GetHashCode());
                strUrl.Append("&utmn=" + rndNum.Next(0, 2000000000));
                strUrl.Append("&utmhn=" + s_utmhn);
                // Level 1 and Level 2 become the object and type of custom variable slots 8 and 9,
                // both tagged with key.
                strUrl.Append("&utme=8(" + key + "!" + Uri.EscapeDataString(Level_1_Name) + ")9(" + key + "!" + Level_2_Name + ")");
                s_utmul = CultureInfo.CurrentCulture.ToString(); //語系
                strUrl.Append("&utmul=" + s_utmul);
                strUrl.Append("&utmr=" + s_utmr);
                strUrl.Append("&utmp=" + s_utmp);
                strUrl.Append("&utmac=" + s_utmac);

                c_domain_hash = domainhash();

                //UTMCC Format
                strUtmcc.Append("&utmcc=" + "__utma=" + c_domain_hash);
                Random User = new Random((Guid.NewGuid()).GetHashCode());
                strUtmcc.Append("." + User.Next(0, 2000000000));
                //UTMCC上次造訪時間
                IFormatProvider culture = CultureInfo.InvariantCulture;
                DateTime dt1 = DateTime.ParseExact("19700101000000", "yyyyMMddHHmmss", culture);
                DateTime dt2 = DateTime.UtcNow;
                TimeSpan ts1 = new TimeSpan(dt1.Ticks);
                TimeSpan ts2 = new TimeSpan(dt2.Ticks);
                TimeSpan ts = ts2.Subtract(ts1).Duration();
                //UTMCC Format
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + c_session + ";");
                //UTMCC Format
                strUtmcc.Append("+__utmz=" + c_domain_hash);
                strUtmcc.Append("." + (int)ts.TotalSeconds);
                strUtmcc.Append("." + c_source);
                strUtmcc.Append("." + c_source);
                //Access Path
                strUtmcc.Append(".utmcsr=(direct)|utmccn=(direct)|utmcmd=(none)");
                strUtmcc.Append(";+__utmv=" + c_domain_hash);      //user mark
                // Level 3 goes into the __utmv user-defined value; it is appended as given,
                // without URL encoding.
                strUtmcc.Append("." + Level_3_UserDefineName);                strUtmcc.Append(";&utmu=q~");

                strUrl.Append(strUtmcc.ToString());

                //發送ga-Http-Request，並取得response
                try
                {
                    HttpWebRequest _WebRequest = (HttpWebRequest)WebRequest.Create(strUrl.ToString());
                    // One-second limit; a slow service raises an exception that is logged, and the
                    // program continues.
                    _WebRequest.Timeout = 1000;
                    _WebRequest.Method = "GET";

                    // The response is closed at once because only sending the hit matters.
                    HttpWebResponse _Response = (HttpWebResponse)_WebRequest.GetResponse();
                    _Response.Close();
                }
                catch (Exception e)
                {
                    string err = e.ToString();
                    Console.WriteLine(err);
                }
            }
            catch (Exception e)
            {
                String err = e.ToString();
                Console.WriteLine(err);
            }
        }
    }
}
