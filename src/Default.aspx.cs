/*
 * Lets a user enter an hour-aligned time range in text boxes, then either shows the matching rows
 * of Table_1 in a paged grid or downloads them as an .xls workbook. On first load the boxes
 * default to the current hour and the hour after it. The search and paging path (myDBinit) and the
 * export both build "yyyy/MM/dd HH:00:00" strings from the boxes, padding each part with
 * returnTwoWord, and pass them as SQL parameters. Errors appear as a JavaScript alert registered
 * through ScriptManager. The grid holds no data across postbacks, so every page change runs the
 * query again.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Data.SqlClient;
using System.Configuration;
using NPOI.HSSF.UserModel;

namespace WebQuery
{
public partial class _Default : System.Web.UI.Page
{

    protected void Page_Load(object sender, EventArgs e)
    {
        // Defaults are set only on the first request, so values the user typed survive postbacks.
        if (!Page.IsPostBack)
        {
           
            txtBeginYear.Text = DateTime.Now.Year.ToString();
            txtBeginMon.Text = DateTime.Now.Month.ToString("00");
            txtBeginDate.Text = DateTime.Now.Date.Day.ToString("00");
            txtBeginHr.Text = DateTime.Now.Hour.ToString("00");
            // The end fields come from AddHours(1), so at 23:xx on the last day of a year they
            // roll over to the next year, month 01, day 01, hour 00.
            txtEndYear.Text = DateTime.Now.AddHours(1).Year.ToString();
            txtEndMon.Text = DateTime.Now.AddHours(1).Month.ToString("00");
            txtEndDate.Text = DateTime.Now.AddHours(1).Date.Day.ToString("00");
            txtEndHr.Text = DateTime.Now.AddHours(1).Hour.ToString("00");

        }
    }

    /// <summary>
    /// Pads a numeric box to two digits: "7" becomes "07" and an empty box becomes "00".
    /// Convert.ToInt16 throws on non-numeric or out-of-range text, and that lands in the caller's
    /// catch block.
    /// </summary>
    protected string returnTwoWord(string str)
    {
        if (str == "")
            str = "0";
        int value=Convert.ToInt16(str);
        str = value.ToString("00");
        return (str);
    }

    protected string strEscape(string str)
    {
        str = str.Replace("'", " ").Replace("\n", " ");
        return (str);

    }


    protected void myDBinit()
    {
        // Both comparisons are strict, so rows stamped exactly at the begin or end hour are
        // excluded.
        string sqlstr = "SELECT * FROM Table_1 WHERE " + "SamplingTime > @BeginTime and " + "SamplingTime < @EndTime";
        string connetionString = ConfigurationManager.ConnectionStrings["eLogger_Demo"].ConnectionString;

        try
        {
            // The year is used as typed, and only month, day and hour are padded. Month "3", day
            // "" and hour "9" give "/03/00 09:00:00".
            string BeginDateStr = txtBeginYear.Text + "/" + returnTwoWord(txtBeginMon.Text) + "/" + returnTwoWord(txtBeginDate.Text) + " " +returnTwoWord(txtBeginHr.Text)+":00:00";
            string EndDateStr = txtEndYear.Text + "/" + returnTwoWord(txtEndMon.Text) + "/" + returnTwoWord(txtEndDate.Text) + " " + returnTwoWord(txtEndHr.Text) + ":00:00";
            SqlDataSource mydsa = new SqlDataSource();
            mydsa.ConnectionString = connetionString;
            mydsa.SelectCommand = sqlstr;
            mydsa.SelectParameters.Add("BeginTime", BeginDateStr);
            mydsa.SelectParameters.Add("EndTime", EndDateStr);
            // DataSet mode makes Select return a DataView, which the cast below needs and which
            // lets the GridView page the result.
            mydsa.DataSourceMode = SqlDataSourceMode.DataSet;
            DataSourceSelectArguments args = new DataSourceSelectArguments();
            DataView myDataView;
            myDataView = (System.Data.DataView)mydsa.Select(args);
            GridView1.DataSource = myDataView;
            GridView1.DataBind();
            mydsa.Dispose();
        }
        catch (Exception ebb)
        {
            // Replacing single quotes and line breaks keeps the message from closing the JavaScript
            // string literal in the alert.
            string FinSql = "alert('" + strEscape(ebb.Message) + "');";
            ScriptManager.RegisterStartupScript(this, this.GetType(), "ALERT", FinSql, true);
        }

    }
    protected void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
        // The new index is set before rebinding, so myDBinit renders the requested page.
        this.GridView1.PageIndex = e.NewPageIndex;
        myDBinit();
    }

   
    protected void Button1_Click(object sender, EventArgs e)
    {
        HSSFWorkbook book = new HSSFWorkbook();
        MemoryStream ms = new MemoryStream();

        HSSFSheet sheet1 = (HSSFSheet)book.CreateSheet("工廠即時用電");
        string sqlstr = "SELECT * FROM Table_1 WHERE " + "SamplingTime > @BeginTime and " + "SamplingTime < @EndTime";
        string connetionString = ConfigurationManager.ConnectionStrings["eLogger_Demo"].ConnectionString;

        SqlConnection thisConnection = new SqlConnection();
        thisConnection.ConnectionString = connetionString;


        SqlDataReader myReader = null;

        SqlCommand cmd = new SqlCommand(sqlstr, thisConnection);
        try
        {
            string BeginDateStr = txtBeginYear.Text + "/" + returnTwoWord(txtBeginMon.Text) + "/" + returnTwoWord(txtBeginDate.Text) + " " + returnTwoWord(txtBeginHr.Text) + ":00:00";
            string EndDateStr = txtEndYear.Text + "/" + returnTwoWord(txtEndMon.Text) + "/" + returnTwoWord(txtEndDate.Text) + " " + returnTwoWord(txtEndHr.Text) + ":00:00"; 
            cmd.Parameters.AddWithValue("@BeginTime", BeginDateStr);
            cmd.Parameters.AddWithValue("@EndTime", EndDateStr);
            thisConnection.Open();
            myReader = cmd.ExecuteReader();
            // Row 0 holds the column names, and data rows start at index 1 so they sit below it.
            var headerRow = sheet1.CreateRow(0);
            for (int i = 0; i < myReader.FieldCount; i++)
            {

                headerRow.CreateCell(i).SetCellValue(myReader.GetName(i));
            }

            for (int j = 1; myReader.Read(); j++)
            {
                var dataRow = sheet1.CreateRow(j);
                for (int i = 0; i < myReader.FieldCount; i++)
                {
                    // Every value is written as text through ToString, so numbers and times end up
                    // as string cells.
                    dataRow.CreateCell(i).SetCellValue(myReader.GetValue(i).ToString());
                }
            }
        }
        catch (Exception)
        {
            // Any failure, including bad input in returnTwoWord, shows this message and returns
            // before the response is touched, so the page renders normally.
            ScriptManager.RegisterStartupScript(this, this.GetType(), "ALERT", "alert('Connection fail!!')", true);
            return;
        }
        finally
        {
            if (myReader != null)
            {
                // The command is cancelled before the reader is closed, so closing does not first
                // read through any rows left unread after an exception.
                cmd.Cancel();
                myReader.Close();
            }
            if (thisConnection.State == ConnectionState.Open)
            {
                thisConnection.Close();
                thisConnection.Dispose();
            }
        }

        book.Write(ms);
        string reportName = "Report_" +DateTime.Now.ToString("yyyyMMdd HH:mm:ss") +".xls";
        Response.Clear();
        Response.AddHeader("Content-Disposition", string.Format("attachment;filename=\"{0}\"", reportName));
        Response.BinaryWrite(ms.ToArray());
        book = null;
        ms.Close();
        ms.Dispose();
        // Ending the response stops page processing, so the page's HTML is not added after the
        // workbook bytes.
        Response.End();
    }
    protected void btSearch_Click(object sender, EventArgs e)
    {
        myDBinit();
    }
 
}
}
