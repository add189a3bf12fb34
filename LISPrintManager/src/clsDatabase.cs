/*
 * Runs Oracle queries and stored procedures and returns the results as DataSets. Each public
 * method calls connectionOracle, sets up the cmd field, fills a DataSet with OracleDataAdapter,
 * and then in finally disposes cmd and calls disconnectionOracle. An instance therefore holds no
 * open connection between calls, and pooling in the connection string keeps reopening cheap.
 * Exceptions are logged and turned into a null return rather than rethrown.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Oracle.ManagedDataAccess.Client;

namespace LISPrintManager
{
    /// <summary>
    /// The connection string is built once, when the class is first used, from CommonInfo's DbHost,
    /// DbUser and DbPassword. Those must be set beforehand, and later changes are not picked up.
    /// </summary>
    class clsDatabase
    {
        //ORACLE DB
        static private string strCon =
            "Data Source=(DESCRIPTION=" +
                "(ADDRESS=(PROTOCOL=TCP)(HOST=" + CommonInfo.DbHost + ")(PORT=1521))" +
                "(CONNECT_DATA=(SID=ORCL))" +
                    ");" +
                    "User Id=" + CommonInfo.DbUser + ";Password=" + CommonInfo.DbPassword + ";" +
                    "Pooling=true;Min Pool Size=0;Connection Lifetime=180;Max Pool Size=50;Incr Pool Size=5;";
        /// <summary>
        /// Every method of the instance shares these fields, and each call clears them in its
        /// finally block.
        /// </summary>
        OracleConnection conn;
        OracleCommand cmd;

        /// <summary>
        /// Creates the connection only when conn is null, then opens it. A failure to open is
        /// logged and not rethrown.
        /// </summary>
        void connectionOracle()
        {
            try
            {
                if (conn == null)
                {
                    conn = new OracleConnection(strCon);
                }
                conn.Open();
                Logger.WriteLog("INFO", String.Format("DB 접속 성공: {0}", conn.State));

                Console.WriteLine("conn.State : " + conn.State.ToString());
            }
            catch (Exception exp)
            {
                Logger.WriteLog("ERROR", String.Format("DB 접속 오류: {0} - {1}",conn.State,  exp.Message + exp.StackTrace));
                Console.WriteLine("Error : The Database Connected is fail..." + exp.Message);
            }
        }

        void disconnectionOracle()
        {
            if (conn != null)
            {
                conn.Dispose();
                conn.Close();
                conn = null;
            }
        }

        /// <summary>
        /// Runs the query text as given and returns every result set the adapter reads. A DataSet
        /// with no tables is still returned, after an error entry is logged.
        /// </summary>
        public DataSet execQuery(string query)
        {
            try
            {
                connectionOracle();
                if (conn == null)
                {
                    Console.WriteLine("Error : conneection error");
                    return null;
                }
                if (cmd == null) cmd = new OracleCommand();
                cmd.Connection = conn;
                cmd.CommandText = query;
                DataSet ds = new DataSet();
                OracleDataAdapter oraAdapt = new OracleDataAdapter(cmd);
                oraAdapt.Fill(ds);

                if (ds.Tables.Count > 0) Console.WriteLine(ds.Tables[0].Rows.Count);

                if (ds.Tables.Count == 0)
                {
                    Logger.WriteLog("ERROR", String.Format("DB 실행 오류: 리턴값 없음 - {0}", query));
                }

                return ds;
            }
            catch (Exception exp)
            {
                Logger.WriteLog("ERROR", String.Format("DB 조회 오류: {0}", exp.Message + exp.StackTrace));

                return null;
            }
            finally
            {
                // Clearing cmd makes the next call create a fresh command, so no parameters carry
                // over.
                cmd.Dispose();
                cmd = null;
                disconnectionOracle();
            }

        }

        /// <summary>
        /// param[0] names the procedure, and each later element is bound as a Varchar2 input named
        /// p_PARAM1, p_PARAM2 and so on. A ref cursor output named P_RECORDSET comes last, and the
        /// DataSet is filled from it. For example, {proc, "A", "B"} binds "A", then "B", then the
        /// cursor, so the procedure's arguments must follow that order.
        /// </summary>
        public DataSet execProcEx(string[] param)
        {
            try
            {
                connectionOracle();
                if (conn == null)
                {
                    Console.WriteLine("Error : conneection error");
                    return null;
                }
                if (cmd == null) cmd = new OracleCommand();
                cmd.Connection = conn;
                cmd.CommandText = param[0];
                cmd.CommandType = CommandType.StoredProcedure;

                for (int i = 1; i < param.Length; i++)
                {
                    cmd.Parameters.Add(String.Format("p_PARAM{0}",i), OracleDbType.Varchar2).Value = param[i];
                }
                
                cmd.Parameters.Add("P_RECORDSET", OracleDbType.RefCursor).Direction = ParameterDirection.Output;

                DataSet ds = new DataSet();
                OracleDataAdapter oraAdapt = new OracleDataAdapter(cmd);
                oraAdapt.Fill(ds);

                if (ds.Tables.Count == 0)
                {
                    Logger.WriteLog("ERROR", String.Format("DB 실행 오류: 리턴값 없음 - {0}", string.Join(" -- ", param)));
                }

                return ds;
            }
            catch (Exception exp)
            {
                Logger.WriteLog("ERROR", String.Format("DB 실행 오류: {0}", exp.Message + exp.StackTrace));
                Console.WriteLine("Error : " + exp.Message);
                return null;
            }
            finally
            {
                cmd.Dispose();
                cmd = null;
                disconnectionOracle();
            }
        }

        /*Oracle Store Procedure Execute*/
        public DataSet execProc(string[] param)
        {
            try
            {
                connectionOracle();
                if (conn == null)
                {
                    Console.WriteLine("Error : conneection error");
                    return null;
                }
                if (cmd == null) cmd = new OracleCommand();
                cmd.Connection = conn;
                cmd.CommandText = param[0];
                cmd.CommandType = CommandType.StoredProcedure;

                // This method has a fixed shape: param needs at least three elements. param[1] and
                // param[2] fill the two Varchar2 inputs, and any later elements are ignored.
                cmd.Parameters.Add("p_SELECT_GUBN", OracleDbType.Varchar2).Value = param[1];
                cmd.Parameters.Add("p_DATA",OracleDbType.Varchar2).Value = param[2];
                cmd.Parameters.Add("P_RECORDSET", OracleDbType.RefCursor).Direction = ParameterDirection.Output;

                DataSet ds = new DataSet();
                OracleDataAdapter oraAdapt = new OracleDataAdapter(cmd);
                oraAdapt.Fill(ds);

                if (ds.Tables.Count == 0)
                {
                    Logger.WriteLog("ERROR", String.Format("DB 실행 오류: 리턴값 없음 - {0}", string.Join(" -- ", param)));
                }

                return ds;
            }
            catch (Exception exp)
            {
                Logger.WriteLog("ERROR", String.Format("DB 실행 오류: {0}", exp.Message + exp.StackTrace));
                Console.WriteLine("Error : " + exp.Message);
                return null;
            }
            finally
            {
                cmd.Dispose();
                cmd = null;
                disconnectionOracle();
            }
        }   

    }
}
