/*
 * Runs as a Windows service that bridges a SQL database and a remote API server. OnStart hands
 * Init to a background thread, which loads default settings, overrides them from Settings.json,
 * waits briefly for internet access, opens the database connection, reads the hospital ID and
 * connects to the API server with it. Requests then arrive through the RemotePatRequest event: the
 * request type picks a database method from the table built in the constructor, and that method's
 * result is sent back as a response. OnStop disconnects from the server.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CRM;
using Newtonsoft.Json;
using log4net;
using System.Net;

namespace ZensaVio
{
    public partial class Service1 : ServiceBase
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private CRMDB db;
        private CRMNet crmNet;
        /// <summary>
        /// An ExpandoObject filled in Init; keys from Settings.json are added as they are, so
        /// values may be strings or JSON numbers.
        /// </summary>
        private dynamic settings;
        /// <summary>
        /// Maps the request type, with its first four characters removed, to the database method
        /// that produces the reply body from the request contents.
        /// </summary>
        private Dictionary<string, Func<string, string>> dicDBProcs = new Dictionary<string, Func<string, string>>();

        public Service1()
        {
            InitializeComponent();
            crmNet= new CRMNet();
            db = new CRMDB();


            // Dictionary.Add throws on a duplicate key, so each request type may be registered
            // only once.
            dicDBProcs.Add("PATIENT/CERTIFICATE", db.PatientCertification);
            dicDBProcs.Add("PATIENT", db.Patient);
            dicDBProcs.Add("SCHEDULE", db.Schedule);
            dicDBProcs.Add("AVAILABLE/BOOKING", db.AvilableBooking);
            dicDBProcs.Add("BOOKING", db.Booking);
            dicDBProcs.Add("BOOKING/CHANGE", db.BookingChange);

            dicDBProcs.Add("BOOKING/CANCEL", db.BookingCancel);
            dicDBProcs.Add("BOOKING/INFO", db.BookingInfo);
            dicDBProcs.Add("BOOKING/INFO_GUEST", db.BookingInfoGuest);
        }

        /// <summary>
        /// 서비스 시작 
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            logger.Info("서비스 시작");
            // Init waits for the network and the database, which can outlast the service manager's
            // start timeout, so it runs on its own thread; a background one ends with the service.
            new Thread(Init) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Bounded wait: up to 50 retries 100 ms apart, about five seconds plus the time of each
        /// check. It returns the last result, and Init goes on either way.
        /// </summary>
        private bool WaitForInternetAvailable()
        {
            var cnt = 0;
            var maxsearch = 50;
            var bAvailable = this.IsInternetConnected();
            while (bAvailable == false)
            {
                Task.Delay(100).Wait(); // 100ms
                logger.Info("인터넷에 연결 되어있지 않습니다.");
                cnt++;
                if (cnt == maxsearch)                
                    break;
                bAvailable = this.IsInternetConnected();
            }
            return bAvailable;
        }

        public void Init()
        {
            // Defaults come first so that any key missing from Settings.json, or a file that fails
            // to load, still leaves a usable value.
            settings = new ExpandoObject();
            settings.db_ip = "127.0.0.1";
            settings.db_port = "51432";
            settings.apisvr_ip = "203.0.113.10";
            settings.apisvr_port = "1250";
            settings.id = "YOUR_DB_USER";
            settings.pwd = "YOUR_DB_PASSWORD";

            try
            {
                // Settings.json is looked up next to the executable rather than in the working
                // directory.
                var strAssemblyLocation = Assembly.GetEntryAssembly().Location;
                var iLastDirDelimiter = strAssemblyLocation.LastIndexOf(Path.DirectorySeparatorChar);
                var jsonPath = Path.Combine(strAssemblyLocation.Substring(0, iLastDirDelimiter), "Settings.json");
                var jsonFile = File.Open(jsonPath, FileMode.Open);
                var buffer = new byte[jsonFile.Length];
                jsonFile.Read(buffer, 0, (int)jsonFile.Length);
                jsonFile.Close();
                var jsonStr = Encoding.UTF8.GetString(buffer);
                // Each key in Settings.json replaces its default; a missing key keeps the default.
                foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonStr))
                    ((IDictionary<string, object>)settings)[pair.Key] = pair.Value;
            }
            catch (FileNotFoundException ex)
            {
                // Any failure to find, read or parse the file is only logged; the defaults stay in
                // place.
                logger.InfoFormat("{0}", ex.Message);
            }
            catch (IOException ex)
            {
                logger.InfoFormat("{0}", ex.Message);
            }
            catch (NotSupportedException ex)
            {
                logger.InfoFormat("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                logger.InfoFormat("{0}", ex.Message);
            }


    
            logger.InfoFormat("Read setting info: db_ip[{0}], db_port[{1}], apisvr_ip[{2}], apisvr_port[{3}], id[{4}], pwd[{5}]",
                settings.db_ip, settings.db_port, settings.apisvr_ip, settings.apisvr_port, settings.id, "******");

            // Handlers are attached before ConnectServer so that requests arriving right after
            // connecting are not missed.
            crmNet.LogMessage += CrmNet_LogMessage;
            crmNet.RemotePatRequest += this.CrmNet_RemotePatRequest;

            WaitForInternetAvailable();

            string connStr = "";

            if (settings.db_ip == "localhost\\ipro")
                connStr = String.Format("{0};Initial Catalog=Dentop", settings.db_ip);
            else
                connStr = String.Format("{0},{1};Initial Catalog=Dentop", settings.db_ip, settings.db_port);


            db.CreateSqlConn(connStr, (string)String.Format("User ID={0}; Password={1}", settings.id, settings.pwd));

            var id = db.GetHospitalID();
            // Serializes to an object whose one key is hospitals_id, which is then handed to
            // ConnectServer.
            var jsonId = JsonConvert.SerializeObject(new Hospital_ID { hospitals_id = id });

            var apisvrIp = (string)settings.apisvr_ip;
            // ToString before parsing accepts the port both as a JSON string "1250" and as a JSON
            // number 1250; both give 1250.
            var apisvrPort = (int)int.Parse(settings.apisvr_port.ToString());
            crmNet.ConnectServer(apisvrIp, apisvrPort, jsonId);

        }

        /// <summary>
        /// Two checks must both pass: the downloaded text must match exactly, and the first DNS
        /// address must equal the fixed value. Any exception counts as offline.
        /// </summary>
        public bool IsInternetConnected()
        {
            try
            {
                WebClient webClient = new WebClient();
                string status = webClient.DownloadString("http://www.msftncsi.com/ncsi.txt");//"Microsoft NCSI";
                webClient.Dispose();
                if (status != "Microsoft NCSI")
                {
                    return false;
                }

                IPHostEntry host = Dns.GetHostEntry("dns.msftncsi.com");
                if (host.AddressList.Count() > 0)
                {
                    if (host.AddressList[0].ToString() != "131.107.255.255")
                        return false;
                }
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The field name becomes the JSON key, so renaming it changes what the server receives.
        /// </summary>
        class Hospital_ID
        {
            public string hospitals_id;
        }

        /******************************
         * DB Data 요청이 왔을 경우
         * 
         * PATIENT: 조건별 환자 정보 요청
         * PATIENT/CERTIFICATE: 환자 인증 요청
         * SCHEDULE: 일정 정보 전송 요청
         * AVAILABLE/BOOKING: 예약 가능 시간 
         * BOOKING: 예약 요청
         * BOOKING/CHANGE: 예약 변경
         * BOOKING/CANCEL: 예약 취소
         * BOOKING/INFO: 전체 환자 예약 정보
         ******************************/
        private void CrmNet_RemotePatRequest(Dictionary<string, string> reqInfo)
        {
            // A request missing the CONTENT-TYPE or CONTENTS key throws KeyNotFoundException here.
            logger.InfoFormat("요청접수: {0}, {1}", reqInfo["CONTENT-TYPE"], reqInfo["CONTENTS"]);
            // Replace changes every "REQ" in the type, not only the prefix.
            var CONTENT_TYPE = reqInfo["CONTENT-TYPE"].Replace("REQ", "RES");
            var message = "";

            // Drops the prefix, e.g. "REQ/BOOKING/CANCEL" becomes "RES/BOOKING/CANCEL" and then
            // "BOOKING/CANCEL". A type shorter than four characters throws.
            var procName = CONTENT_TYPE.Substring(4);

            // An unknown request type gets no reply at all.
            if (dicDBProcs.ContainsKey(procName))
            {
                message = dicDBProcs[procName](reqInfo["CONTENTS"]);
                // The reply carries version "1.0" and the RES type, and it goes through SendAll.
                crmNet.SendAll(Encoding.UTF8.GetBytes(crmNet.MakeMessage("1.0", CONTENT_TYPE, message)));
            }            
        }

        private void CrmNet_LogMessage(string message)
        {
            logger.InfoFormat("LogMessage: {0}", message);
        }

        /// <summary>
        /// 서비스 중지
        /// </summary>
        protected override void OnStop()
        {
            logger.Info("Service stopped");
            crmNet.Disconnect();
        }
    }
}
