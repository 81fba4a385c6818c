/*
 * Stores raw content in MySQL through Dapper. RawContents holds one row per slug, and PageContents
 * holds one row per content and page URL, carrying Place and Html. Each method opens its own
 * connection from the MySqlSettings options, runs its statements and closes it, so calls share no
 * connection state. The tables that InitDb creates must exist before any other method runs. Dapper
 * buffers query results by default, so each returned list is complete before its connection
 * closes.
 */
using System.Data;
using Dapper;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Models;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace IxlaVo.AspNetCore.Services.RawContent
{
    public class RawContentManager : IRawContent
    {
        private readonly IOptions<MySqlSettings> _mysql;
        /// <summary>
        /// Key that ManagedPageInjectorFactory.Create matches to pick this injector.
        /// </summary>
        public string Name => "rawcontent";
        public string RebuildKey => "rebuild";

        // A content with the fields of its page row; the page is joined in the ON clause.
        private const string Select = "SELECT r.`Id`, r.`Slug`, r.`Description`, p.`Url`, p.`Place`, p.`Html` FROM RawContents r LEFT JOIN PageContents p ON p.`RawContentId` = r.`Id`";

        public RawContentManager(IOptions<MySqlSettings> mysql)
        {
            _mysql = mysql;
        }

        /// <summary>
        /// Uses CREATE TABLE IF NOT EXISTS, so tables that already exist are left as they are and
        /// column changes made here never reach them.
        /// </summary>
        public void InitDb()
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                // The unique Slug key and the unique (RawContentId, Url) key are what Init's
                // INSERT IGNORE and AddOrUpdate's ON DUPLICATE KEY UPDATE rely on. No foreign key
                // links the two tables.
                string sql = @"
                    CREATE TABLE IF NOT EXISTS `RawContents`  (
                      `Id` char(36) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `Slug` varchar(255) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `Description` varchar(1024) CHARACTER SET utf8 COLLATE utf8_general_ci NULL DEFAULT NULL,
                      PRIMARY KEY (`Id`) USING BTREE,
                      UNIQUE KEY (`Slug`)
                    ) ENGINE = InnoDB CHARACTER SET = utf8 COLLATE = utf8_general_ci ROW_FORMAT = Dynamic;
                    CREATE TABLE IF NOT EXISTS `PageContents`  (
                      `Id` char(36) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `RawContentId` char(36) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `Url` varchar(255) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `Place` int NOT NULL DEFAULT 0,
                      `Html` longtext CHARACTER SET utf8 COLLATE utf8_general_ci NULL,
                      PRIMARY KEY (`Id`) USING BTREE,
                      UNIQUE KEY (`RawContentId`, `Url`)
                    ) ENGINE = InnoDB CHARACTER SET = utf8 COLLATE = utf8_general_ci ROW_FORMAT = Dynamic;";

                conn.Execute(sql);
            }
        }

        /// <summary>
        /// Registers a slug on a page at Place 0. The second insert takes the Id of whichever
        /// content holds the slug, so a slug that already exists is linked rather than duplicated.
        /// Calling Init("welcome", "/") twice leaves one content row and one page row, and any
        /// Place and Html set in between stay.
        /// </summary>
        public void Init(string slug, string url)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                // Unique keys make both inserts skip what is already registered.
                conn.Execute(@"INSERT IGNORE INTO RawContents (`Id`, `Slug`) VALUES (@id, @slug);
                    INSERT IGNORE INTO PageContents (`Id`, `RawContentId`, `Url`, `Place`) SELECT @pageId, `Id`, @url, 0 FROM RawContents WHERE `Slug` = @slug;",
                    new { id = Guid.NewGuid(), pageId = Guid.NewGuid(), slug, url });
            }
        }

        /// <summary>
        /// Maps each slug on the page to its Place and Html, filled by column name. The inner join
        /// keeps only contents that have a row for this URL. A page with no rows gives an empty
        /// dictionary, and the unique Slug key keeps ToDictionary from meeting a duplicate key.
        /// </summary>
        public Dictionary<string, RawHtmlElement>? GetPageContent(string url)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                return conn.Query<RawHtmlElement>("SELECT r.`Slug`, p.`Place`, p.`Html` FROM RawContents r JOIN PageContents p ON p.`RawContentId` = r.`Id` WHERE p.`Url` = @url", new { url })
                    .ToDictionary(k => k.Slug!);
            }
        }

        /// <summary>
        /// The LEFT JOIN returns a content once per page it sits on. A content on no page comes
        /// back once, with a null Url and Html.
        /// </summary>
        public IEnumerable<RawContent> GetContents()
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                return conn.Query<RawContent>(Select);
            }
        }

        /// <summary>
        /// Filtering p.Url in WHERE drops the rows where the join found no page, so only contents
        /// placed on this URL come back.
        /// </summary>
        public IEnumerable<RawContent> GetContents(string url)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                return conn.Query<RawContent>(Select + " WHERE p.`Url` = @url", new { url });
            }
        }

        /// <summary>
        /// Wraps the text in %, so "site foot" matches the description "Site footer"; the
        /// utf8_general_ci collation ignores case. Without a url, a content can appear once per
        /// page it sits on.
        /// </summary>
        public IEnumerable<RawContent> Search(string text, string url = "")
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                string sql = Select + " WHERE (r.`Slug` LIKE @text OR r.`Description` LIKE @text OR p.`Html` LIKE @text)";
                if (!string.IsNullOrEmpty(url))
                    sql += " AND p.`Url` = @url";
                return conn.Query<RawContent>(sql, new { text = $"%{text}%", url });
            }
        }

        /// <summary>
        /// The URL condition extends the ON clause rather than WHERE. A content with no row for
        /// that URL is therefore still returned, with a null Url and Html. The result is null only
        /// when no content has this Id.
        /// </summary>
        public RawContent? Get(Guid id, string url)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                return conn.QueryFirstOrDefault<RawContent>(Select + " AND p.`Url` = @url WHERE r.`Id` = @id", new { id, url });
            }
        }

        /// <summary>
        /// Same lookup as Get by Id, but by slug.
        /// </summary>
        public RawContent? Get(string slug, string url)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                return conn.QueryFirstOrDefault<RawContent>(Select + " AND p.`Url` = @url WHERE r.`Slug` = @slug", new { slug, url });
            }
        }

        /// <summary>
        /// Writes the content and, where it has a Url, its page row. A slug that another content
        /// holds gives null and writes nothing.
        /// </summary>
        public RawContent? AddOrUpdate(RawContent content)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                // This check runs before the upsert because that upsert, on a clash with the
                // unique Slug key, would update the other content's row and overwrite its
                // description.
                var dupSlug = conn.Query<RawContent>("SELECT * FROM RawContents WHERE `Slug` = @Slug AND `Id` != @Id", content);
                if (dupSlug.Any())
                    return null;

                // The upsert is keyed on Id: an unknown Id inserts a row, and a known Id renames
                // it and replaces its description. A new RawContent carries a fresh Guid from
                // SlugableEntity, so it inserts.
                conn.Execute("INSERT INTO RawContents (`Id`, `Slug`, `Description`) VALUES (@Id, @Slug, @Description) ON DUPLICATE KEY UPDATE `Slug` = @Slug, `Description` = @Description", content);
                // Without a Url, only the content row is written, and its existing page rows stay
                // untouched.
                if (!string.IsNullOrEmpty(content.Url))
                {
                    // pageId is used only on insert. When the (RawContentId, Url) pair already
                    // exists, that row keeps its Id and takes the new Place and Html.
                    conn.Execute("INSERT INTO PageContents (`Id`, `RawContentId`, `Url`, `Place`, `Html`) VALUES (@pageId, @Id, @Url, @Place, @Html) ON DUPLICATE KEY UPDATE `Place` = @Place, `Html` = @Html",
                        new { pageId = Guid.NewGuid(), content.Id, content.Url, content.Place, content.Html });
                }
            }
            // The content is read back on a new connection. A content without a Url is read with
            // "" as its page.
            return Get(content.Id, content.Url ?? "");
        }

        /// <summary>
        /// Deletes the page rows before the content row in one batch. No foreign key ties them
        /// together, so without the first statement the PageContents rows would stay behind. An
        /// unknown id deletes nothing.
        /// </summary>
        public void Remove(Guid id)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                conn.Execute("DELETE FROM PageContents WHERE `RawContentId` = @id; DELETE FROM RawContents WHERE `Id` = @id;", new { id });
            }
        }

        /// <summary>
        /// Gives the content's Place on each requested URL, or 0 where it has no row. As a result,
        /// "no row" and "Place 0" look alike. Distinct keeps repeated URLs from making ToDictionary
        /// throw. With only /about at Place 1, asking for /about and /contact gives {/about: 1,
        /// /contact: 0}.
        /// </summary>
        public Dictionary<string, int> GetUrlStatus(Guid id, IEnumerable<string> urls)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var places = conn.Query<PageContent>("SELECT * FROM PageContents WHERE `RawContentId` = @id", new { id })
                    .ToDictionary(k => k.Url!, v => v.Place);
                return urls.Distinct().ToDictionary(u => u, u => places.GetValueOrDefault(u));
            }
        }

        /// <summary>
        /// Returns a separate manager over the same options, so the factory's Create hands out an
        /// instance apart from the registered one.
        /// </summary>
        public IManagedPageInjector New()
        {
            return new RawContentManager(_mysql);
        }
    }
}
