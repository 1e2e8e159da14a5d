/*
 * Runs SQL statements that return no rows against a SQL Server database, using a connection string
 * read once from the DBconnection app setting and cached in a static field. Each Execute call
 * opens its own connection, runs the command and closes the connection in a finally block, so
 * callers hold no connection state between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;  


/// <summary>
/// Descripció resumida de DataBase
/// </summary>
public class cDB      
{
    /// <summary>
    /// Cache for the connection string; an empty value means it has not been loaded yet.
    /// </summary>
    protected static string pDBconnection = "";

    protected static string DBconnection
    {
        get
        {
            // A missing key makes ToString throw on null, and the catch then stores the built-in
            // default, so later calls reuse the cache instead of reading the setting again.
            if (pDBconnection == "")
            {
                try
                {
                    pDBconnection = ConfigurationManager.AppSettings["DBconnection"].ToString();
                }
                catch (Exception)
                {
                    pDBconnection = "server=localhost;uid=tfc;pwd=<password>;database=TFC";
                }

            }

            return pDBconnection;
        }



    }

    public static bool Execute(string txtSQL)
    {
        // Passes an empty array so the other overload adds no parameters.
        return Execute(txtSQL, new SqlParameter[0]);
    }

    /// <summary>
    /// Callers see either true or the rethrown exception, since false is only returned if
    /// ExecuteNonQuery fails, and that failure is rethrown.
    /// </summary>
    public static bool Execute(string txtSQL, params SqlParameter[] parameters)
    {

        bool resultat = false;
        SqlConnection DBCon = new SqlConnection(DBconnection);
        DBCon.Open();
        SqlCommand comm = new SqlCommand();
        comm.Connection = DBCon;
        comm.CommandType = CommandType.Text;
        comm.CommandText = txtSQL;
        if (parameters != null)
            comm.Parameters.AddRange(parameters);

        try
        {
            comm.ExecuteNonQuery();
            resultat = true;
        }
        catch (Exception Ex)
        {
            throw Ex;
        }
        finally
        {
            DBCon.Close();
            comm.Dispose();
            comm = null;
        }

        return resultat;
    }



}
