using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text;//Needed for StringBuilder
using System.Security;



namespace CommandWizard
{
	public class WebForm1 : System.Web.UI.Page
	{
		protected System.Data.SqlClient.SqlConnection sqlConnection1;
		protected System.Data.SqlClient.SqlConnection sqlConnection2;
		protected System.Data.SqlClient.SqlCommand sqlCommand1;
		protected System.Data.SqlClient.SqlCommand sqlCommand2;
		protected System.Web.UI.WebControls.TextBox TextBox1;
		protected System.Data.SqlClient.SqlDataReader sqlReader1,sqlReader2;

		private void Page_Load(object sender, System.EventArgs e)
		{
            TextBox1.Text = "Connection String:\n" +
                            "==================\n" + 
                             sqlConnection1.ConnectionString;

            try
            {
                sqlConnection1.Open();
                TextBox1.Text += "\n\nOpen Succeeded";
            }
            catch
            {
                TextBox1.Text += "\n\nOpen Failed!";
            }
            
            // If the open above failed, every command in this block throws and only the failure
            // line is appended.
            try
            {
                sqlCommand1.CommandText = "select * from Logs";
                // The query executes here and again as a reader below; its result is discarded and
                // it only proves the command runs.
                sqlCommand1.ExecuteNonQuery();
                TextBox1.Text += "\nCommand Query Succeeded\n";

                sqlReader1 = sqlCommand1.ExecuteReader();
                StringBuilder sb = new StringBuilder();

                while (sqlReader1.Read())
                {
                    sb.Append("\n");
                    sb.Append(sqlReader1["title"]);
                }

                TextBox1.Text += "\nLog Titles:\n===========" + sb.ToString();
                sqlReader1.Close();

                TextBox1.Text += "\n\nStored Prodecure Results:\n=========================";
                sqlCommand2 = new SqlCommand("get_logs", sqlConnection1);
                sqlCommand2.CommandType = CommandType.StoredProcedure;
                // The surname is fixed, so the page always lists the same person's entries.
                sqlCommand2.Parameters.Add("@lname", "Doe");
                // Clears the builder so the procedure results are not prefixed by the log titles.
                sb.Remove(0,sb.Length);
                sqlReader2 = sqlCommand2.ExecuteReader();

                 while (sqlReader2.Read())
                {
                    sb.Append("\n");
                    // Reads the fifth column by position, so it depends on the procedure's column
                    // order.
                    sb.Append(sqlReader2[4]);
                }
                TextBox1.Text += sb.ToString();

                // This cast throws unless the page runs under Windows authentication; the outer
                // catch then reports it as a query failure.
                WindowsIdentity logonuser = (WindowsIdentity)User.Identity;
                // Impersonation covers only the steps up to Undo: the second connection opens
                // under the caller's Windows account because the connection string uses integrated
                // security, while the first connection ran as the process identity.
                WindowsImpersonationContext context = logonuser.Impersonate(); 
                try
                {
                    sqlConnection2 = new SqlConnection(sqlConnection1.ConnectionString);
                    sqlConnection2.Open();
                    sqlCommand2 = new SqlCommand("sp_databases", sqlConnection2);
                
                    sqlReader2 = sqlCommand2.ExecuteReader();
                }
                finally
                {
                    // Undo comes before reading, so rows are fetched as the process identity.
                    context.Undo(); 
                }
               
                TextBox1.Text += "\n\nSystem Stored Prodecure sp_databases Results:\n=============================================";
                sb.Remove(0,sb.Length);

                 while (sqlReader2.Read())
                {
                    sb.Append("\n");
                    sb.Append(sqlReader2[0]);
                }
                TextBox1.Text += sb.ToString();
            }
            catch
            {
                TextBox1.Text += "\nCommand Query Failed";
            }
            // Closing each connection also closes its open readers.
            sqlConnection1.Close();
            if (sqlConnection2 != null)
                sqlConnection2.Close();

		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.sqlConnection1 = new System.Data.SqlClient.SqlConnection();
			this.sqlCommand1 = new System.Data.SqlClient.SqlCommand();
			// 
			// sqlConnection1
			// 
			this.sqlConnection1.ConnectionString = "workstation id=dbhost.example;packet size=4096;integrated security=SSPI;data" +
				" source=\"dbhost.example\\NETSDK\";persist security info=False;initial catalog=DemoLo" +
				"gs";
			// 
			// sqlCommand1
			// 
			this.sqlCommand1.Connection = this.sqlConnection1;
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion
	}
}
