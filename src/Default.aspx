<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="WebQuery._Default" %>

<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Data.OleDb" %>
<%@ Import Namespace="System.Data.SqlClient" %>


<html>
<head runat="server">
 

    <title>瀏覽遠端eLogger記錄資料</title>
    <style type="text/css">
        .auto-style1 {
            text-align: center;
        }

        .auto-style2 {
            text-align: right;
        }
    </style>
</head>

<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />

        <p class="auto-style1">
            <asp:Image ID="Image1" runat="server" ImageUrl="~/LANNOTRA.jpg" />

            <br />
            Pull Data from Remote Data Base<br />
        </p>
        <div class="auto-style2">

              <p class="auto-style2">BeginDateTime:
                <asp:TextBox ID="txtBeginYear" runat="server" Width="35px">2018</asp:TextBox>
                <span id="Label3"><b>/</b> </span>
                <asp:TextBox ID="txtBeginMon" runat="server" Width="35px">01</asp:TextBox>
                <span id="Label1"><b>/</b> </span>
                <asp:TextBox ID="txtBeginDate" runat="server" Width="35px">01</asp:TextBox>
                <span id="Label7"><b>,</b> </span>
                <asp:TextBox ID="txtBeginHr" runat="server" Width="35px">01</asp:TextBox>
                <span id="Label2"><b>:00:00</b> </span>
            </p>

            <p class="auto-style2">
                EndDateTime:
                <asp:TextBox ID="txtEndYear" runat="server" Width="35px">2018</asp:TextBox>
                <span id="Label5"><b>/</b> </span>
                <asp:TextBox ID="txtEndMon" runat="server" Width="35px">03</asp:TextBox>
                <span id="Label4"><b>/</b> </span>
                <asp:TextBox ID="txtEndDate" runat="server" Width="35px">25</asp:TextBox>
                <span id="Label9"><b>,</b> </span>
                <asp:TextBox ID="txtEndHr" runat="server" Width="35px">23</asp:TextBox>
                <span id="Label6"><b>:00:00</b> </span>
            </p>

        </div>
        <p class="auto-style1">
       
        <asp:Button ID="btSearch" runat="server" OnClick="btSearch_Click" Text="Search" Width="137px" />
         <asp:Button ID="Button1" runat="server" OnClick="Button1_Click" Text="Create Report" />
            </p>
         <p class="auto-style1">
        <asp:GridView ID="GridView1" runat="server" AllowPaging="True" OnPageIndexChanging="GridView1_PageIndexChanging" PageSize="10">
    
        </asp:GridView>
            </p>
        <br />
        <p class="auto-style1">Show data every hour: </p>
      

        <br />
    </form>
</body>
</html>
