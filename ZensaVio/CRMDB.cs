/*
 * Wraps one SQL Server connection and turns each booking request, given as a flat JSON object,
 * into a call of the stored procedure dbo.str_WellabexReceiver, then reshapes the returned result
 * sets into a JSON string. CreateSqlConn must run first. Every query method then opens the shared
 * connection, runs its command and closes the connection again in finally, so no connection stays
 * open between calls. Most methods build the command through CreateCommand, which passes an event
 * id plus one parameter per JSON key, while Booking lists its parameters by hand. The first result
 * set carries result and fail_cause, and some methods read a row list from the next set. The four
 * caught exception types are logged at debug level and yield an empty string instead of JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Dynamic;

namespace ZensaVio
{
    /// <summary>
    /// An instance holds one connection. Open on an already open SqlConnection throws
    /// InvalidOperationException, so overlapping calls on the same instance end in a catch block
    /// and return an empty string.
    /// </summary>
    class CRMDB
    {
        /// <summary>
        /// Logger keyed to this class's type. Only DebugFormat is used, so failures appear only
        /// when debug logging is enabled for this logger.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by CreateSqlConn and used by every other member. It is null until CreateSqlConn
        /// runs, so calling any other member first fails on this field.
        /// </summary>
        private SqlConnection sqlConn;

        public void CreateSqlConn(string dbPath, string security)
        {
            // The security part is inserted verbatim after the data source, so it must be a
            // complete connection-string fragment. For example, dbPath "srv" and security
            // "Integrated Security=SSPI" give "Data Source=srv;Integrated Security=SSPI;".
            string connString = String.Format("Data Source={0};{1};", dbPath, security);
            // Creating the SqlConnection does not open it; each query method opens it itself.
            this.sqlConn = new SqlConnection(connString);
        }

        public void Close()
        {
            // Closing an already closed SqlConnection does not throw, so this can follow the
            // methods below, which close the connection themselves.
            this.sqlConn.Close();
        }

        /// <summary>
        /// Sends event "1" and returns JSON with result, fail_cause and patient_list. The list is
        /// filled from the second result set only when result is the string "true"; otherwise it
        /// serializes as an empty array.
        /// </summary>
        public string PatientCertification(string json)
        {
            string result = "";
            // The command is built before the try, so a malformed JSON argument throws from here
            // to the caller rather than being logged.
            SqlCommand cmd = this.CreateCommand("1", json);
            
            try
            {
                this.sqlConn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    // If the first result set has no row, nothing is serialized and the method
                    // returns the empty string.
                    if (reader.Read())
                    {
                        bookingProc.result = reader["result"].ToString();
                        bookingProc.fail_cause = reader["fail_cause"].ToString();
                        List<dynamic> patientList = new List<dynamic>();

                        // && short-circuits, so NextResult advances to the patient rows only for a
                        // "true" result. A "true" result with no second set leaves the list empty.
                        if ((bool)(bookingProc.result == "true") && reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                // Each row appends a new ExpandoObject and then fills the last
                                // element, so two rows give two objects, each with patname and
                                // patno.
                                patientList.Add(new ExpandoObject());
                                patientList[patientList.Count - 1].patname = reader["patname"].ToString();
                                patientList[patientList.Count - 1].patno = reader["patno"].ToString();
                            }
                        }
                        bookingProc.patient_list = patientList.ToArray();
                        // An ExpandoObject serializes as a JSON object with members in assignment
                        // order, e.g. {"result":"true","fail_cause":"...","patient_list":[...]}.
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("PatientCertification(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("PatientCertification(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("PatientCertification(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("PatientCertification(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                // Runs on success and on any exception, caught or not, so the shared connection is
                // closed before the next call opens it.
                this.sqlConn.Close();
            }

            return result;
        }

        /// <summary>
        /// Same flow and output shape as PatientCertification, but sends event id "2".
        /// </summary>
        public string Patient(string json)
        {
            string result = "";
            SqlCommand cmd = this.CreateCommand("2", json);

            try
            {
                this.sqlConn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    if (reader.Read())
                    {
                        bookingProc.result = reader["result"].ToString();
                        bookingProc.fail_cause = reader["fail_cause"].ToString();
                        List<dynamic> patientList = new List<dynamic>();

                        if ((bool)(bookingProc.result == "true") && reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                patientList.Add(new ExpandoObject());
                                patientList[patientList.Count - 1].patname = reader["patname"].ToString();
                                patientList[patientList.Count - 1].patno = reader["patno"].ToString();
                            }
                        }
                        bookingProc.patient_list = patientList.ToArray();
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                        reader.Close();
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("Patient(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("Patient(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("Patient(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("Patient(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }

            return result;
        }
        /// <summary>
        /// Sends event "3". Unlike the two methods above, it builds the command inside the try
        /// after Open, so if JSON parsing throws, finally still closes the opened connection before
        /// the exception leaves.
        /// </summary>
        public string Schedule(string json)
        {
            string result = "";


            try
            {
                this.sqlConn.Open();
                SqlCommand cmd = this.CreateCommand("3", json);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    if (reader.Read())
                    {
                        bookingProc.result = reader["result"].ToString();
                        bookingProc.fail_cause = reader["fail_cause"].ToString();
                        List<dynamic> scheduleList = new List<dynamic>();

                        if ((bool)(bookingProc.result == "true") && reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                scheduleList.Add(new ExpandoObject());
                                // Every column is converted with ToString, so a database NULL
                                // becomes an empty string and non-string values take their
                                // ToString form.
                                scheduleList[scheduleList.Count - 1].meddate = reader["meddate"].ToString();
                                scheduleList[scheduleList.Count - 1].weekday = reader["weekday"].ToString();
                                scheduleList[scheduleList.Count - 1].time = reader["time"].ToString();
                                scheduleList[scheduleList.Count - 1].offreason = reader["offreason"].ToString();
                            }
                        }
                        // schedule_list is an empty array unless result was "true" and the second
                        // set had rows.
                        bookingProc.schedule_list = scheduleList.ToArray();
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("Schedule(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("Schedule(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("Schedule(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("Schedule(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }

            return result;
        }
        /// <summary>
        /// Sends event "4". It reads the second result set only on a specific failure, the reverse
        /// of Schedule, and emits at most one entry.
        /// </summary>
        public string AvilableBooking(string json)
        {
            string result = "";
            try
            {
                this.sqlConn.Open();
                SqlCommand cmd = this.CreateCommand("4", json);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    if (reader.Read())
                    {
                        bookingProc.result = reader["result"].ToString();
                        bookingProc.fail_cause = reader["fail_cause"].ToString();
                        List<dynamic> timeList = new List<dynamic>();

                        // All four checks must pass in order: result "false", fail_cause "2001", a
                        // further result set, and a row in it. For example, result "true" gives
                        // schedule_list [], while result "false" with fail_cause "2001" and two
                        // rows in the next set gives a one-element list built from the first row
                        // only.
                        if ((bool)(bookingProc.result == "false" && bookingProc.fail_cause == "2001" && reader.NextResult()) && reader.Read())
                        {
                            timeList.Add(new ExpandoObject());
                            timeList[timeList.Count - 1].meddate = reader["meddate"].ToString();
                            timeList[timeList.Count - 1].weekday = reader["weekday"].ToString();
                            timeList[timeList.Count - 1].time = reader["time"].ToString();
                            timeList[timeList.Count - 1].offreason = reader["offreason"].ToString();
                        }
                        // Uses the same key, schedule_list, and the same member names as
                        // Schedule's reply.
                        bookingProc.schedule_list = timeList.ToArray();
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("AvilableBooking(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("AvilableBooking(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("AvilableBooking(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("AvilableBooking(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }

            return result;
        }
        /// <summary>
        /// Sends event "5" with a fixed parameter list instead of CreateCommand, so JSON keys other
        /// than those read here are not sent.
        /// </summary>
        public string Booking(string json)
        {
            string result = "";

            // Runs before the try. Invalid JSON, or a missing bot_type, hospitals_id, userkey,
            // meddate, time or patno key (KeyNotFoundException), reaches the caller instead of
            // being logged.
            Dictionary<string, string> dic = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

            SqlCommand cmd = new SqlCommand("dbo.str_WellabexReceiver", this.sqlConn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@ieventid", "5"));
            cmd.Parameters.Add(new SqlParameter("@ibot_type", dic["bot_type"]));
            cmd.Parameters.Add(new SqlParameter("@ihospitals_id", dic["hospitals_id"]));
            cmd.Parameters.Add(new SqlParameter("@iuserkey", dic["userkey"]));
            cmd.Parameters.Add(new SqlParameter("@imeddate", dic["meddate"]));
            cmd.Parameters.Add(new SqlParameter("@itime", dic["time"]));
            cmd.Parameters.Add(new SqlParameter("@ipatno", dic["patno"]));
            // Note is optional and matched case-sensitively; without it the procedure gets no
            // @iNote parameter.
            if (dic.ContainsKey("Note"))
            {
                cmd.Parameters.Add(new SqlParameter("@iNote", dic["Note"]));
            }
            // Only when userkey equals this literal is telephone read and sent, and then the JSON
            // must contain a telephone key.
            if (dic["userkey"] == "미등록")
            {
                cmd.Parameters.Add(new SqlParameter("@itelephone", dic["telephone"]));
            }
            try
            {
                this.sqlConn.Open();

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    // Scans result sets in order and takes the first one that has a row and whose
                    // first column is named result; earlier sets are skipped. If none qualifies,
                    // the loop ends when NextResult returns false and the method returns the empty
                    // string.
                    do
                    {
                        if (reader.Read() && (reader.GetName(0) == "result"))
                        {
                            bookingProc.result = reader["result"].ToString();
                            bookingProc.fail_cause = reader["fail_cause"].ToString();
                            // Only result and fail_cause are serialized; this reply has no list
                            // member.
                            result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                            // break leaves the do-while without calling NextResult. Disposing the
                            // reader then discards any remaining sets.
                            break;
                        }
                    }
                    while (reader.NextResult());
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("Booking(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("Booking(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("Booking(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("Booking(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }
            return result;
        }

        /// <summary>
        /// Sends event "6" through CreateCommand and reads the reply with the same result-set scan
        /// as Booking.
        /// </summary>
        public string BookingChange(string json)
        {
            string result = "";
            try
            {
                this.sqlConn.Open();
                SqlCommand cmd = CreateCommand("6", json);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    do
                    {
                        if (reader.Read() && (reader.GetName(0) == "result"))
                        {
                            bookingProc.result = reader["result"].ToString();
                            bookingProc.fail_cause = reader["fail_cause"].ToString();
                            result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                            break;
                        }
                    }
                    while (reader.NextResult());
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("BookingChange(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("BookingChange(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("BookingChange(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("BookingChange(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }
            return result;
        }
        /// <summary>
        /// Sends event "7". It matches BookingChange apart from the event id and the log text.
        /// </summary>
        public string BookingCancel(string json)
        {
            string result = "";
            try
            {
                this.sqlConn.Open();
                SqlCommand cmd = CreateCommand("7", json);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    do
                    {
                        if (reader.Read() && (reader.GetName(0) == "result"))
                        {
                            bookingProc.result = reader["result"].ToString();
                            bookingProc.fail_cause = reader["fail_cause"].ToString();
                            result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                            break;
                        }
                    }
                    while (reader.NextResult());
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("BookingCancel(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("BookingCancel(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("BookingCancel(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("BookingCancel(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }
            return result;
        }
        /// <summary>
        /// Sends event "8". On a "true" result the second result set becomes booking_list. Each
        /// entry carries meddate, weekday, time, Memo and ModifyKey, and the capitalization written
        /// here becomes the JSON member names.
        /// </summary>
        public string BookingInfo(string json)
        {
            string result = "";

            try
            {
                this.sqlConn.Open();
                SqlCommand cmd = CreateCommand("8", json);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    if (reader.Read())
                    {
                        bookingProc.result = reader["result"].ToString();
                        bookingProc.fail_cause = reader["fail_cause"].ToString();
                        List<dynamic> bookingList = new List<dynamic>();

                        // As in PatientCertification, a non-"true" result or a missing second set
                        // yields an empty booking_list, not an omitted member.
                        if ((bool)(bookingProc.result == "true") && reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                bookingList.Add(new ExpandoObject());
                                bookingList[bookingList.Count - 1].meddate = reader["meddate"].ToString();
                                bookingList[bookingList.Count - 1].weekday = reader["weekday"].ToString();
                                bookingList[bookingList.Count - 1].time = reader["time"].ToString();
                                bookingList[bookingList.Count - 1].Memo = reader["Memo"].ToString();
                                bookingList[bookingList.Count - 1].ModifyKey = reader["ModifyKey"].ToString();
                            }
                        }
                        bookingProc.booking_list = bookingList.ToArray();
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("BookingInfo(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("BookingInfo(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("BookingInfo(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("BookingInfo(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }
            return result;
        }
        /// <summary>
        /// Sends event "9" with the same reading and output shape as BookingInfo, so the two differ
        /// only in what the procedure returns for the event id.
        /// </summary>
        public string BookingInfoGuest(string json)
        {
            string result = "";

            try
            {
                this.sqlConn.Open();
                SqlCommand cmd = CreateCommand("9", json);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    dynamic bookingProc = new ExpandoObject();
                    if (reader.Read())
                    {
                        bookingProc.result = reader["result"].ToString();
                        bookingProc.fail_cause = reader["fail_cause"].ToString();
                        List<dynamic> bookingList = new List<dynamic>();

                        if ((bool)(bookingProc.result == "true") && reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                bookingList.Add(new ExpandoObject());
                                bookingList[bookingList.Count - 1].meddate = reader["meddate"].ToString();
                                bookingList[bookingList.Count - 1].weekday = reader["weekday"].ToString();
                                bookingList[bookingList.Count - 1].time = reader["time"].ToString();
                                bookingList[bookingList.Count - 1].Memo = reader["Memo"].ToString();
                                bookingList[bookingList.Count - 1].ModifyKey = reader["ModifyKey"].ToString();
                            }
                        }
                        bookingProc.booking_list = bookingList.ToArray();
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(bookingProc);
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("BookingInfoGuest(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("BookingInfoGuest(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("BookingInfoGuest(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("BookingInfoGuest(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }

            return result;
        }
        /// <summary>
        /// Uses a plain text query rather than the stored procedure. It returns hospitals_id from
        /// the first row of dbo.WellabexSetting, or the empty string when the table has no rows or
        /// a caught error occurs.
        /// </summary>
        public string GetHospitalID()
        {
            const string q = @"SELECT hospitals_id from dbo.WellabexSetting";
            string hos_id = "";

            try
            {
                this.sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand(q, this.sqlConn))
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    // Only the first row is read; any further rows in the table are ignored.
                    if (reader.Read())
                    {
                        hos_id = reader["hospitals_id"].ToString();
                        reader.Close();
                    }
                }
            }
            catch (SqlException sqlexc) { log.DebugFormat("GetHospitalID(): SqlException [{0}]", sqlexc.Message); }
            catch (System.IO.IOException ioexc) { log.DebugFormat("GetHospitalID(): IOException [{0}]", ioexc.Message); }
            catch (ObjectDisposedException odexc) { log.DebugFormat("GetHospitalID(): ObjectDisposedException [{0}]", odexc.Message); }
            catch (InvalidOperationException invalidexc) { log.DebugFormat("GetHospitalID(): SqlExceptInvalidOperationExceptionion [{0}]", invalidexc.Message); }
            finally
            {
                this.sqlConn.Close();
            }

            return hos_id;
        }

        /// <summary>
        /// Builds the stored-procedure call shared by most request methods. The command only
        /// references the connection, so the calling method must open it before ExecuteReader.
        /// </summary>
        private SqlCommand CreateCommand(string evtId, string json)
        {
            SqlCommand cmd = new SqlCommand("dbo.str_WellabexReceiver", this.sqlConn);
            cmd.CommandType = CommandType.StoredProcedure;
            // @ieventid is added first and is the only parameter not taken from the JSON.
            cmd.Parameters.Add(new SqlParameter("@ieventid", evtId));

            // The JSON must be a flat object whose values convert to strings. For example,
            // {"userkey":"u1","patno":"42"} with evtId "1" yields @ieventid=1, @iuserkey=u1 and
            // @ipatno=42.
            Dictionary<string, string> dic = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

            foreach (var key in dic.Keys)
            {
                // Each key goes straight into a parameter name with the @i prefix. A key the
                // procedure does not declare makes execution fail with a SqlException, which the
                // calling method logs before returning the empty string.
                cmd.Parameters.Add(new SqlParameter("@i" + key, dic[key]));
            }

            return cmd;
        }
    }
}
