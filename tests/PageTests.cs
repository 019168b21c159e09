/*
 * Runs end-to-end xunit checks on the page over HTTP through one shared HttpClient, reseeding
 * MariaDB in the constructor, which xunit calls once per test. Each test gets the page, then posts
 * it back through Post, which carries over the hidden __ fields of the last response so the
 * postback keeps the page's state. Search adds the search button to a post, and Values reads the
 * integer cells out of the returned HTML.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using NPOI.HSSF.UserModel;
using Xunit;

namespace WebQuery.Tests
{
    // Drives the page that start.sh serves, posting it back as a browser does, on rows that each
    // test puts into Table_1: values 1 to 12 inside 2018/01/05 09:00 to 11:00, 100 and 200 on its bounds.
    public class PageTests
    {
        const string Url = "http://127.0.0.1:8080/Default.aspx";
        static readonly HttpClient Http = new HttpClient();

        public PageTests()
        {
            // Row i lands 5·i minutes after 09:00, so 1 is at 09:05 and 12 at 10:00; the DELETE
            // first keeps reruns from piling up duplicates.
            var rows = Enumerable.Range(1, 12).Select(i => $"('2018-01-05 09:00:00' + INTERVAL {5 * i} MINUTE, {i})");
            Sql("DELETE FROM Table_1 WHERE SamplingTime BETWEEN '2018-01-05' AND '2018-01-06'; INSERT INTO Table_1 VALUES ('2018-01-05 09:00:00', 100), "
                + string.Join(", ", rows) + ", ('2018-01-05 11:00:00', 200)");
        }

        static void Sql(string sql)
        {
            using var db = new MySqlConnection("Server=localhost;User ID=sa;Password=YOUR_PASSWORD;Database=eLogger_Demo");
            db.Open();
            new MySqlCommand(sql, db).ExecuteNonQuery();
        }

        // Posts the form of page back with the test's range in the boxes and the given fields.
        static async Task<HttpResponseMessage> Post(string page, params string[] fields)
        {
            // The pattern relies on name, id and value appearing in that order; values are
            // HTML-decoded because FormUrlEncodedContent encodes them again.
            var form = Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // Name and value pairs; fields given by a test come after the range and so overwrite
            // it, as "txtBeginHr", "" empties the hour.
            var boxes = new[] { "txtBeginYear", "2018", "txtBeginMon", "1", "txtBeginDate", "5", "txtBeginHr", "9", "txtEndYear", "2018", "txtEndMon", "01", "txtEndDate", "05", "txtEndHr", "11" }.Concat(fields).ToArray();
            for (int i = 0; i < boxes.Length; i += 2)
                form[boxes[i]] = boxes[i + 1];
            var response = await Http.PostAsync(Url, new FormUrlEncodedContent(form));
            response.EnsureSuccessStatusCode();
            return response;
        }

        static async Task<string> Search(string page, params string[] fields) => await (await Post(page, fields.Concat(new[] { "btSearch", "Search" }).ToArray())).Content.ReadAsStringAsync();

        static int[] Values(string html) => Regex.Matches(html, @"<td>(\d+)</td>").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        [Fact]
        public async Task OpenFillsTheBoxesFromTheClock()
        {
            var page = await Http.GetStringAsync(Url);
            var now = DateTime.Now;
            // The end boxes are expected one hour ahead, so AddHours(1) also carries the month
            // over at the end of a month.
            foreach (var (box, value) in new[] { ("txtBeginYear", now.Year.ToString()), ("txtBeginDate", now.Day.ToString("00")), ("txtBeginHr", now.Hour.ToString("00")), ("txtEndMon", now.AddHours(1).Month.ToString("00")), ("txtEndHr", now.AddHours(1).Hour.ToString("00")) })
                Assert.Contains($"value=\"{value}\" name=\"{box}\"", page);
            Assert.Contains("value=\"Create Report\"", page);
            // Fetching every src on the page checks that its scripts and images are served.
            foreach (Match src in Regex.Matches(page, "src=\"/?([^\"]+)\""))
                (await Http.GetAsync("http://127.0.0.1:8080/" + WebUtility.HtmlDecode(src.Groups[1].Value))).EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task SearchListsRowsStrictlyInsideTheRangeAndPages()
        {
            var first = await Search(await Http.GetStringAsync(Url));
            // The page shows 1 to 10 but not 100 and 200, which sit exactly on 09:00 and 11:00, so
            // the range excludes its bounds.
            Assert.Equal(Enumerable.Range(1, 10), Values(first));
            // Setting __EVENTTARGET and __EVENTARGUMENT as the grid's pager link does asks for the
            // second page, leaving 11 and 12.
            var second = await (await Post(first, "__EVENTTARGET", "GridView1", "__EVENTARGUMENT", "Page$2")).Content.ReadAsStringAsync();
            Assert.Equal(new[] { 11, 12 }, Values(second));
        }

        [Fact]
        public async Task EmptyBoxCountsAsZeroAndTextAlerts()
        {
            var page = await Search(await Http.GetStringAsync(Url), "txtBeginHr", "");
            // An empty hour counts as 0, so the range opens at 00:00 and takes in 100 at 09:00,
            // which then leads the first page.
            Assert.Equal(new[] { 100 }.Concat(Enumerable.Range(1, 9)), Values(page));
            Assert.Contains("alert('Input string", await Search(page, "txtBeginMon", "x"));
            // Text in the end hour makes Create Report show the connection alert.
            Assert.Contains("alert('Connection fail!!')", await (await Post(page, "txtEndHr", "x", "Button1", "Create Report")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CreateReportSendsTheRowsAsText()
        {
            var response = await Post(await Http.GetStringAsync(Url), "Button1", "Create Report");
            Assert.StartsWith("attachment;filename=\"Report_", response.Content.Headers.NonValidated["Content-Disposition"].ToString());
            var report = await response.Content.ReadAsByteArrayAsync();
            // The workbook must come alone, without the page's HTML written after it.
            Assert.DoesNotContain("<html", Encoding.UTF8.GetString(report));
            var sheet = new HSSFWorkbook(new MemoryStream(report)).GetSheet("工廠即時用電");
            Assert.Equal(new[] { "SamplingTime", "Value" }, sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
            // LastRowNum counts from zero, so 12 means the header plus the 12 inner rows, leaving
            // out 100 and 200.
            Assert.Equal(12, sheet.LastRowNum);
            Assert.Equal(Enumerable.Range(1, 12).Select(i => i.ToString()), Enumerable.Range(1, 12).Select(j => sheet.GetRow(j).GetCell(1).StringCellValue));
        }

        [Fact]
        public async Task DatabaseFailureAlerts()
        {
            var page = await Http.GetStringAsync(Url);
            // Hiding the table makes every query fail; the finally puts it back so the constructor
            // of later tests finds it.
            Sql("RENAME TABLE Table_1 TO Table_1_away");
            try
            {
                // The MariaDB message is expected with each quote mark turned into a space, which
                // leaves the double spaces.
                Assert.Matches(@"alert\('Table  eLogger_Demo\.Table_1  doesn t exist[^'\n]*'\);", await Search(page));
                var report = await Post(page, "Button1", "Create Report");
                Assert.Contains("alert('Connection fail!!')", await report.Content.ReadAsStringAsync());
                // On failure no file is sent.
                Assert.False(report.Content.Headers.NonValidated.Contains("Content-Disposition"));
            }
            finally
            {
                Sql("RENAME TABLE Table_1_away TO Table_1");
            }
        }
    }
}
