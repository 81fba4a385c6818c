/*
 * Holds the MySQL connection fields, defaulting to localhost on port 3306 with an empty database,
 * user and password. ToConnectionsString builds the connection string from them through
 * MySqlConnectionStringBuilder.
 */
using MySqlConnector;

namespace IxlaVo.AspNetCore.Configurations;

/// <summary>
/// Database connection by appsettings.json [MySql] section
/// </summary>
public class MySqlSettings
{
    public string Server { get; set; } = "localhost";
    public uint Port { get; set; } = 3306;
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";

    public string ToConnectionsString()
    {
        return new MySqlConnectionStringBuilder
        {
            Server = Server,
            Port = Port,
            Database = Database,
            UserID = User,
            Password = Password
        }.ConnectionString;
    }
}
