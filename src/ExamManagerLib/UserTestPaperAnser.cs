/*
 * Reads and writes a candidate's answers on a test paper, mostly through stored procedures. Answer
 * and Suspect first ask CheckIsForceExit whether the paper is still open and run their procedure
 * only when it returns -1; the value found is passed back through the ref parameter. Tester and
 * FinishCheck run grading procedures without that check. Each procedure call sends the current
 * user's id from COSystemLib.Ado.SystemUsers.UserID, and any exception becomes a ReturnCode with
 * Code -999 and the exception text.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using COSystemLib;
using COSystemLib.Base;

namespace ExamManagerLib
{
    public class UserTestPaperAnser : BusinessBase
    {
        /// <summary>
        /// Binds the base class to the Exam_UserTestPaperAnswer table.
        /// </summary>
        public UserTestPaperAnser()
            : base("Exam_UserTestPaperAnswer")
        {
        }

        /// <summary>
        /// 查询
        /// </summary>
        public DataTable Query(string Condition)
        {
            // Condition is appended as is after "Where 1=1", so it must start with a connective
            // such as "And" and may use the alias A; a null Condition returns every row.
            string sql = "Select * From Exam_UserTestPaperAnswer A WITH(NOLOCK) \n";
            sql += "Where 1=1 \n";
            if (Condition != null)
            {
                sql += Condition;
            }
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        public ReturnCode Anser(long TestPaperContentID, long UserTestPaperID, string Answer, ref long forceUserId)
        {
            ReturnCode errCode = new ReturnCode();
            // When forceUserId is anything but -1, the procedure is skipped and a fresh ReturnCode
            // comes back, so the caller must read forceUserId to learn the paper was closed.
            forceUserId = CheckIsForceExit(UserTestPaperID);
            if (forceUserId == -1)
            {
                try
                {
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                    pl.addParameter("@TestPaperContentID", SqlDbType.BigInt, 0, TestPaperContentID.ToString());
                    pl.addParameter("@UserTestPaperID", SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                    pl.addParameter("@Answer", SqlDbType.NVarChar, 800000, Answer);
                    errCode = DataSource.RunProc("HumanResource_Exam_TestPaper_Answer", pl);
                    pl.clareParameters();
                    // Turns procedure codes into messages: -90 means the question bank has no
                    // replacement question, and -91 means the new question must be of the same
                    // type as the old one.
                    if (errCode.Code == -90) errCode.Summary = "题库中没有可更换的试题";
                    if (errCode.Code == -91) errCode.Summary = "新试题必须和原试题题型一致";
                }
                catch (Exception e)
                {
                    errCode.Code = -999;
                    errCode.Summary = e.Message;
                }
            }
            return errCode;
        }

        public ReturnCode Suspect(Hashtable ht,ref long forceUserId)
        {
            ReturnCode errCode = new ReturnCode();
            // The Hashtable must hold the key "@UserTestPaperID"; Convert.ToInt64 turns a missing
            // (null) entry into 0.
            forceUserId = CheckIsForceExit(Convert.ToInt64(ht["@UserTestPaperID"]));
            if (forceUserId == -1)
            {
                try
                {
                    // Every Hashtable entry becomes a procedure parameter, and @UserID is added
                    // after them.
                    ParameterList pl = PublicFunction.Hashtable2Pl(ht);
                    pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                    errCode = DataSource.RunProc("HumanResource_Exam_TestPaper_Suspect", pl);
                    pl.clareParameters();
                }
                catch (Exception e)
                {
                    errCode.Code = -999;
                    errCode.Summary = e.Message;
                }
            }
            return errCode;
        }
        /// <summary>
        /// Returns -1 when the paper may still be answered. If no row matches, the result stays -1.
        /// A ForceUserId of 0 or below becomes -1, while 57 comes back as 57 and the end date is
        /// not checked. When the result is -1 and IsMandatoryAssignment is set, a current time at
        /// or after ExamEndDate gives 0.
        /// </summary>
        private long CheckIsForceExit(long UserTestPaperID)
        {
            long forceUserId = -1;
            string sql = "Select u.ForceUserId,t.ExamEndDate From Exam_UserTestPaper u inner join Exam_TestPaper t on u.TestPaperID=t.ID Where u.ID=" + UserTestPaperID;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                forceUserId = PublicFuction.CNullToInt64(dt.Rows[0]["ForceUserId"]);
                if (forceUserId <= 0) forceUserId = -1;

                if (forceUserId<0 && UserTestPaper.IsMandatoryAssignment)
                {

                    // CompareTo returns zero or more when the current time equals or is later than
                    // the exam end date.
                    if (DateTime.Now.CompareTo(Convert.ToDateTime(dt.Rows[0]["ExamEndDate"])) >= 0)
                    {
                        forceUserId = 0;
                    }
                }
            }
            return forceUserId;
        }

        /// <summary>
        /// Unlike Answer, this does not check whether the paper was force-closed; the score is sent
        /// as text.
        /// </summary>
        public ReturnCode Tester(long TestPaperContentID, long UserTestPaperID, string TesterScore, string CheckUserName, string ScoreReason)
        {
            ReturnCode errCode = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                pl.addParameter("@TestPaperContentID", SqlDbType.BigInt, 0, TestPaperContentID.ToString());
                pl.addParameter("@UserTestPaperID", SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                pl.addParameter("@TesterScore", SqlDbType.VarChar, 8000, TesterScore);
                pl.addParameter("@CheckUserName", SqlDbType.VarChar, 100, CheckUserName);
                pl.addParameter("@ScoreReason", SqlDbType.VarChar, 80000, ScoreReason);
                errCode = DataSource.RunProc("HumanResource_Exam_TestPaper_Check", pl);
                pl.clareParameters();
            }
            catch (Exception e)
            {
                errCode.Code = -999;
                errCode.Summary = e.Message;
            }
            return errCode;
        }

        public ReturnCode FinishCheck(long UserTestPaperID)
        {
            ReturnCode errCode = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserTestPaperID", SqlDbType.BigInt, 0, UserTestPaperID);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                DataTable dt = new DataTable();
                errCode = DataSource.RunProc("Exam_TestPaper_Finish_Check", pl,dt);
                pl.clareParameters();
                // Replaces the procedure's return code with the first cell of the first result
                // row; if the procedure returns no rows, the index throws and the catch reports
                // -999.
                errCode.Code = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            catch (Exception e)
            {
                errCode.Code = -999;
                errCode.Summary = e.Message;
            }
            return errCode;
        }
    }
}
