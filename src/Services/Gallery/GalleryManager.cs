/*
 * Manages gallery images as rows in a MySQL Images table plus files under the web root's gallery
 * folder, with resized copies in subfolders named by pixel width. Methods that touch the database
 * open their own connection and query through Dapper. Every method that changes rows ends by
 * calling ReadImagesFromDb, directly or through AddImage, which rewrites the cached slug-to-file
 * map that GetImageItems serves. Registering a row and placing its file are separate steps:
 * AddImage only inserts, then ImportImages moves or Create writes the file under the generated
 * name. InitDb must have created the table before the other queries can succeed.
 */
using System.Data;
using Dapper;
using ImageMagick;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class GalleryManager : IGallery, IManagedPageInjector
    {
        private readonly Configurations.Gallery _gallerySettings;
        /// <summary>
        /// Kept as the options wrapper so that New can pass it to a fresh instance.
        /// </summary>
        private IOptions<Configurations.Gallery> _settings;
        private readonly IWebHostEnvironment _env;
        private readonly ILogger<GalleryManager> _logger;
        private readonly IMemoryCache _cache;
        private readonly IOptions<MySqlSettings> _mysql;
        public string Name => "images";

        public GalleryManager(IOptions<Configurations.Gallery> settings, IWebHostEnvironment env, ILogger<GalleryManager> logger, IMemoryCache cache, IOptions<MySqlSettings> mysql)
        {
            _env = env;
            _gallerySettings = settings.Value;

            _logger = logger;
            _settings = settings;
            _cache = cache;
            _mysql = mysql;
            // The gallery folder is created up front, so later writes and DirectoryInfo scans
            // under it find it present.
            var path = Path.Combine(_env.WebRootPath, _gallerySettings.Path);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

        }

        /// <summary>
        /// Registers a row and returns it, or returns null when a non-empty slug is already taken.
        /// It does not create the file, so callers must place one at Path/FileName. An empty slug
        /// skips the check, and the slug then becomes the Id string. Other failures propagate as
        /// exceptions.
        /// </summary>
        public Image? AddImage(string description, string extension, int width, string slug = "")
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                // Уже есть
                if (!string.IsNullOrEmpty(slug))
                {
                    var exists = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Slug` = @slug", new { slug });
                    if (exists != null)
                        return null;

                }

                var image = new Image
                {
                    Description = description ?? "",
                    Width = width
                };

                // The file name is built from the Id of the fresh Image object, so the stored name
                // and the default slug both depend on that Id being set at construction.
                image.FileName = $"{image.Id}.{extension}";
                image.Slug = string.IsNullOrEmpty(slug) ? image.Id.ToString() : slug;
                // Dapper binds @Id, @Slug and the other parameters from the image's properties of
                // the same names.
                conn.Execute("INSERT INTO Images (`Id`, `Slug`, `Description`, `FileName`, `Width`) VALUES (@Id, @Slug, @Description, @FileName, @Width)", image);

                // Refreshes the slug cache so the new slug is visible through GetImageItems right
                // away.
                ReadImagesFromDb();

                return image;
            }
        }

        public IEnumerable<Image>? GetAllImages()
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                // Dapper buffers rows by default, so the sequence stays readable after the
                // connection is disposed here.
                return conn.Query<Image>("SELECT * FROM Images;");
            }

        }

        /// <summary>
        /// Returns the row with Width and Height measured from the file on disk when it can be
        /// opened. If the file is missing or unreadable, Width keeps the stored value and Height
        /// stays 0. Read errors are only logged.
        /// </summary>
        public Image? GetImage(Guid id)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Id` = @id", new { id });
                if (image != null)
                {
                    try
                    {
                        FileInfo fileinfo = new FileInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, image.FileName));
                        if (fileinfo.Exists)
                        {
                            using (var img = new MagickImage(fileinfo))
                            {
                                if (img != null)
                                {
                                    image.Width = (int)img.Width;
                                    image.Height = (int)img.Height;
                                }
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        _logger.LogError(ex.Message);
                    }
                }

                return image;

            }

        }

        /// <summary>
        /// Returns the relative path Path/FileName with no leading slash, or an empty string when
        /// no row has the slug.
        /// </summary>
        public string GetImageUrl(string slug)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Slug` = @slug", new { slug });
                return image == null ? string.Empty : _gallerySettings.Path + "/" + image.FileName;
            }

        }

        /// <summary>
        /// Deletes the row first, then every file with the image's name anywhere under the gallery
        /// folder, which covers the original and each width copy. A failed file delete is logged
        /// and the loop goes on, so true means only that the row existed and was removed.
        /// </summary>
        public bool RemoveImage(Guid id)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Id` = @id", new { id });
                if (image != null)
                {

                    // Удялем из БД
                    conn.Execute("DELETE FROM Images WHERE `Id` = @id", new { id });

                    // Удаляем файл
                    DirectoryInfo dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path));
                    var delFiles = dir.GetFiles(image.FileName, SearchOption.AllDirectories);

                    foreach (var item in delFiles)
                    {
                        try
                        {
                            var dirInfo = item.Directory;
                            _logger.LogWarning("Deleting image file {0}", image.FileName);
                            item.Delete();
                            _logger.LogWarning("File {0} deleted", image.FileName);
                            // Width folders left empty are removed, but the gallery root itself is
                            // kept even when empty.
                            if (dirInfo.FullName != dir.FullName)
                            {
                                if (dirInfo.GetFileSystemInfos().Length == 0)
                                {
                                    _logger.LogWarning("Directory {0} is empty. Deleting...", dirInfo.FullName);
                                    dirInfo.Delete();
                                    _logger.LogWarning("Directory {0} is deleted", dirInfo.FullName);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex.Message);
                        }

                    }

                    ReadImagesFromDb();

                    return true;
                }

                return false;
            }

        }

        /// <summary>
        /// Changes description and slug only when no other row uses the slug. The check excludes
        /// this row, so saving an unchanged slug works. When the slug is taken, nothing is written
        /// and the row is returned as read. Returns null for an unknown id, and the cache is
        /// refreshed in every case.
        /// </summary>
        public Image? UpdateImage(Guid id, string description, string slug)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Id` = @id", new { id });

                if (image != null)
                {
                    var dupSlug = conn.Query<Image>("SELECT * FROM Images WHERE `Slug` = @slug AND `Id` != @id", new { slug, id }, null, true);
                    if (dupSlug == null || !dupSlug.Any())
                    {
                        image.Description = description == null ? "" : description;
                        image.Slug = slug;

                        conn.Execute("UPDATE Images SET `Description` = @description, `Slug` = @slug WHERE `Id` = @id", new { id, description, slug });
                    }

                }
                ReadImagesFromDb();
                return image;
            }

        }

        /// <summary>
        /// Lists the widths that have a subfolder: folder names that parse as integers, in
        /// ascending order. Non-numeric folders such as import map to int.MaxValue and are filtered
        /// out, so folders 800, import and 320 give 320 then 800.
        /// </summary>
        public IEnumerable<int> AllowedWidths()
        {
            return _env.WebRootFileProvider
                .GetDirectoryContents(_gallerySettings.Path)!
                .Where(x => x.IsDirectory)
                .Select(s =>
                    {
                        int result;
                        return Int32.TryParse(s.Name, out result) ? result : int.MaxValue;

                    }
                ).Where(v => v != int.MaxValue)
                .OrderBy(o => o);
        }

        /// <summary>
        /// Returns the part of AllowedWidths whose folder already holds a copy of this image's
        /// file. The list is empty when the id is unknown.
        /// </summary>
        public IEnumerable<int> ExistingWidths(Guid id)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var list = new List<int>();

                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Id` = @id", new { id });

                if (image != null)
                {
                    foreach (var width in AllowedWidths())
                    {
                        var fileInfo = _env.WebRootFileProvider.GetFileInfo($"{_gallerySettings.Path}/{width}/{image.FileName}");
                        if (fileInfo.Exists)
                        {
                            list.Add(width);
                        }
                    }
                }
                return list;

            }
        }

        /// <summary>
        /// Builds or rebuilds the copy at Path/width/FileName from the original and returns the
        /// row. Returns null when the row or the original file is missing, or when any ImageMagick
        /// or file step throws; those errors are logged.
        /// </summary>
        public Image? AddOrUpdateVariant(Guid id, int width)
        {

            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Id` = @id", new { id });

                if (image == null)
                {
                    return null;
                }

                var fileInfo = _env.WebRootFileProvider.GetFileInfo(_gallerySettings.Path + "/" + image.FileName);
                if (!fileInfo.Exists)
                {
                    return null;
                }

                using (Stream stream = fileInfo.CreateReadStream())
                {
                    try
                    {
                        using var imageSource = new ImageMagick.MagickImage(stream);
                        // Height keeps the aspect ratio through unsigned integer division: a 1200
                        // by 800 source at width 300 gives 800 * 300 / 1200 = 200.
                        var height = imageSource.Height * (uint)width / imageSource.Width;
                        imageSource.Resize(new MagickGeometry((uint)width, height));

                        // Директория
                        DirectoryInfo dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, width.ToString()));

                        if (!dir.Exists)
                        {
                            dir.Create();
                        }

                        // Файл
                        var file = new FileInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, width.ToString(), image.FileName));
                        // Any earlier copy is deleted before writing, so the new render replaces
                        // it.
                        if (file.Exists)
                        {
                            file.Delete();
                        }

                        imageSource.Write(file);

                        var optimizer = new ImageOptimizer();
                        // Lossless compression runs in place on the written file, after the
                        // resize.
                        optimizer.LosslessCompress(file);
                        return image;

                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.Message);
                        return null;
                    }
                }


            }

        }

        /// <summary>
        /// Deletes one width copy, then removes that width folder when nothing else remains in it.
        /// Errors are logged rather than thrown, and an unknown id does nothing.
        /// </summary>
        public void RemoveVariant(Guid id, int width)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                var image = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Id` = @id", new { id });

                if (image != null)
                {

                    try
                    {
                        var file = new FileInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, width.ToString(), image.FileName));
                        if (file.Exists)
                        {
                            file.Delete();
                        }


                        var dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, width.ToString()));
                        if (dir != null)
                            if (dir.GetFileSystemInfos().Count() == 0)
                            {
                                dir.Delete();
                            }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Counts files in the width folder whose extension is in the space-separated Extensions
        /// setting, compared without regard to case. With "jpg png", Photo.JPG counts and notes.txt
        /// does not. A missing folder or an error gives 0.
        /// </summary>
        public int GetImagesCountInWidth(int width)
        {
            int result = 0;
            try
            {
                var extensions = _gallerySettings.Extensions.Split(" ").ToList<string>();

                DirectoryInfo dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, width.ToString()));
                if (dir.Exists)
                {
                    result = dir.GetFiles()
                        .Join(extensions, f => f.Extension.ToLower(), e => "." + e.ToLower(), (f, e) => f)
                        .Count();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Uses the same extension filter as GetImagesCountInWidth but returns file names. The
        /// result is empty when the folder is missing or reading fails.
        /// </summary>
        public IEnumerable<string> GetFilesInWidth(int width)
        {
            IEnumerable<string> images = new List<string>();
            try
            {
                var extensions = _gallerySettings.Extensions.Split(" ").ToList<string>();
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, width.ToString()));
                if (dir.Exists)
                {
                    images = dir.GetFiles()
                        .Join(extensions, f => f.Extension.ToLower(), e => "." + e.ToLower(), (f, e) => f.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return images;
        }

        /// <summary>
        /// Registers each file in the import subfolder whose extension is allowed, then moves it
        /// into the gallery root under its generated name. With fileasslug, the slug is the file
        /// name minus its extension, so sunset.jpg gives sunset. The returned list reports only
        /// skipped or failed files; imported ones add no entry.
        /// </summary>
        public IEnumerable<ImportFileInfo> ImportImages(bool fileasslug, bool force)
        {
            var result = new List<ImportFileInfo>();

            DirectoryInfo dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path, "import"));
            DirectoryInfo rootdir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path));

            var extensions = _gallerySettings.Extensions.Split(" ").ToList<string>();

            foreach (var f in dir.GetFiles().Join(extensions,
               f => f.Extension.ToLower(), e => "." + e.ToLower(),
               (f, e) => f))
            {
                using (var img = new MagickImage(f))
                {
                    var image = fileasslug ?
                        AddImage(f.Name, f.Extension.Replace(".", ""), (int)img.Width, f.Name.Replace(f.Extension, "")) :
                        AddImage(f.Name, f.Extension.Replace(".", ""), (int)img.Width);

                    // AddImage returns null only for a taken slug, which requires a non-empty
                    // slug, so this branch is reached only when fileasslug is set.
                    if (image == null)
                    {

                        if (!force)
                        {
                            result.Add(new ImportFileInfo { FileName = f.Name, Status = "Slug is busy" });
                            continue;
                        }
                        else
                        {
                            // With force, the existing row keeps its Id and FileName: its original
                            // file is replaced by the imported one, and only Width is updated.
                            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
                            {
                                var update = conn.QueryFirstOrDefault<Image>("SELECT * FROM Images WHERE `Slug` = @file", new { file = f.Name.Replace(f.Extension, "") });
                                if (update != null)
                                {
                                    try
                                    {
                                        File.Delete(Path.Combine(rootdir.FullName, update.FileName));
                                        f.MoveTo(Path.Combine(rootdir.FullName, update.FileName));
                                        update.Width = (int)img.Width;
                                        conn.Execute("UPDATE Images SET `Width` = @width WHERE `Id` = @id", new { id = update.Id, width = update.Width });
                                        continue;

                                    }
                                    catch (Exception ex)
                                    {
                                        result.Add(new ImportFileInfo { FileName = f.Name, Status = ex.Message });
                                        _logger.LogError(ex.Message);
                                        continue;
                                    }
                                }
                            }
                        }
                        continue;
                    }


                    try
                    {
                        f.MoveTo(Path.Combine(rootdir.FullName, image.FileName));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        result.Add(new ImportFileInfo { FileName = f.Name, Status = ex.Message });
                        _logger.LogError(ex.Message);
                        continue;
                    }


                }

            }

            ReadImagesFromDb();

            return result;
        }

        /// <summary>
        /// Builds the slug-to-file-name map from the table and stores it in the cache under
        /// gallery.images. HAVING COUNT = 1 drops slugs held by more than one row, since the schema
        /// does not make Slug unique. MAX only picks the single FileName of each remaining group.
        /// </summary>
        private Dictionary<string, string> ReadImagesFromDb()
        {

            using (MySqlConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                string sql = @"SELECT i.slug `Key`, MAX(i.FileName) `Value` FROM Images i GROUP BY i.Slug HAVING COUNT(i.Id) = 1";
                Dictionary<string, string> images = conn.Query<KeyValuePair<string, string>>(sql).ToDictionary(s => s.Key, v => v.Value);

                if (_cache != null)
                {
                    _cache.Set<Dictionary<string, string>>("gallery.images", images);
                }


                return images;
            }
        }

        /// <summary>
        /// Serves the cached map when it is present and non-empty. A missing entry or an empty map
        /// triggers a fresh read, so an empty table is queried on every call.
        /// </summary>
        public Dictionary<string, string> GetImageItems()
        {
            if (_cache == null)
            {
                return ReadImagesFromDb();
            }

            if (_cache.TryGetValue("gallery.images", out Dictionary<string, string>? images))
            {
                if (images == null || images.Count == 0)
                {
                    return ReadImagesFromDb();

                }

                return images;
            }

            return ReadImagesFromDb();
        }


        /// <summary>
        /// Returns a separate manager built from the same settings, environment, logger, cache and
        /// database options. Its constructor again ensures the gallery folder exists.
        /// </summary>
        public IManagedPageInjector New()
        {
            return new GalleryManager(_settings, _env, _logger, _cache, _mysql);
        }

        /// <summary>
        /// Renders description as caption text on a light blue background at the given size and
        /// registers it as a png. The file is written only when AddImage succeeds. A taken slug or
        /// any ImageMagick error gives null.
        /// </summary>
        public Image? Create(string slug, string description, int width, int height)
        {
            try
            {
                using (var image = new MagickImage())
                {
                    var settings = new MagickReadSettings
                    {
                        BackgroundColor = MagickColors.LightBlue,
                        FillColor = MagickColors.Black,

                        Width = (uint)width,
                        Height = (uint)height
                    };

                    DirectoryInfo dir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _gallerySettings.Path));


                    // The render happens before AddImage, so a render failure leaves no row
                    // behind.
                    image.Read("caption:" + description, settings);

                    var res = AddImage(description, "png", width, slug);
                    if (res != null)
                        image.Write(Path.Combine(dir.FullName, res.FileName));

                    return res;



                }
            }
            catch (Exception ex)
            {

                _logger.LogError(ex.Message);
                return null;

            }

        }

        /// <summary>
        /// Returns an Id-to-file-name map for every row, cached under its own key,
        /// gallery.images.id, separate from the slug map.
        /// </summary>
        public Dictionary<string, string> GetImageItems(string url)
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                if (_cache == null || !_cache.TryGetValue("gallery.images.id", out Dictionary<string, string>? images))
                {
                    images = conn.Query<Image>("SELECT `Id`, `FileName` FROM Images").ToDictionary(key => key.Id.ToString(), value => value.FileName);
                    _cache?.Set<Dictionary<string, string>>("gallery.images.id", images);
                }
                return images;
            }
        }

        /// <summary>
        /// Creates the Images table when it is absent. Id is char(36) for the Guid's text form, and
        /// there is no Height column. Slug has no unique index, so slug uniqueness rests on the
        /// checks in AddImage and UpdateImage.
        /// </summary>
        public void InitDb()
        {
            using (IDbConnection conn = new MySqlConnection(_mysql.Value.ToConnectionsString()))
            {
                string sql = @"
                    CREATE TABLE IF NOT EXISTS `Images`  (
                      `Id` char(36) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `Slug` varchar(255) CHARACTER SET utf8 COLLATE utf8_general_ci NOT NULL,
                      `Description` varchar(1024) CHARACTER SET utf8 COLLATE utf8_general_ci NULL DEFAULT NULL,
                      `FileName` longtext CHARACTER SET utf8 COLLATE utf8_general_ci NULL,
                      `Width` int NOT NULL,
                      PRIMARY KEY (`Id`) USING BTREE
                    ) ENGINE = InnoDB CHARACTER SET = utf8 COLLATE = utf8_general_ci ROW_FORMAT = Dynamic;";

                conn.Execute(sql);

            }
        }
    }
}
