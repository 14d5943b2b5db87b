/*
 * Holds the TNS name, user name and password that OracleDatabaseContext copies into its connection
 * string builder.
 */
namespace IxlaNo.Data.Oracle.Configuration
{
  public class OracleDatabaseConfiguration
  {
    private string _tnsName;
    private string _userName;
    private string _password;

    public string TNSName
    {
      get { return _tnsName; }
      set { _tnsName = value; }
    }

    public string UserName
    {
      get { return _userName; }
      set { _userName = value; }
    }

    public string Password
    {
      get { return _password; }
      set { _password = value; }
    }
  }
}
