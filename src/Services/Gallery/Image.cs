/*
 * A gallery image row. Height and ExistingWidths are NotMapped and have no table column.
 */
using IxlaVo.AspNetCore.Models;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class Image : SlugableEntity
    {
        [StringLength(1024)]
        public string? Description { get; set; }
        public string? FileName { get; set; }

        /// <summary>
        /// Stored at insert; GetImage replaces it with the file's measured width.
        /// </summary>
        public int Width { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int Height { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<int>? ExistingWidths { get; set; }
    }
}
