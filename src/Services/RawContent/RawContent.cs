/*
 * Raw content record whose Id, Slug and Description live in RawContents. Url, Place and Html are
 * not mapped; reads fill them from the PageContents row of one page.
 */
using IxlaVo.AspNetCore.Models;
using System.ComponentModel.DataAnnotations;

namespace IxlaVo.AspNetCore.Services.RawContent
{
    public class RawContent : SlugableEntity
    {
        [StringLength(1024)]
        public string? Description { get; set; }

        /// <summary>
        /// Page fields, read from the PageContents row of one page.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string? Url { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int Place { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string? Html { get; set; }
    }
}
