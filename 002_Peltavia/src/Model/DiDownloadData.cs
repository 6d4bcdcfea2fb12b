#region

using System;
using System.Collections.Generic;

#endregion

namespace Peltavia.Model
{
    /// <summary>
    /// Plain data holder; GetDefault gives an empty ContentIds list rather than null, while
    /// LastDateTime stays null until set.
    /// </summary>
    [Serializable]
    public class DiDownloadData
    {
        /// <summary>
        /// Gets or sets the last date time.
        /// </summary>
        /// <value>
        /// The last date time.
        /// </value>
        public string LastDateTime { get; set; }

        /// <summary>
        /// Gets or sets the content ids.
        /// </summary>
        /// <value>
        /// The content ids.
        /// </value>
        public List<string> ContentIds { get; set; }

        /// <summary>
        /// Gets the default.
        /// </summary>
        /// <returns></returns>
        public static DiDownloadData GetDefault()
        {
            return new DiDownloadData
                   {
                       ContentIds = new List<string>()
                   };
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public DiDownloadData Clone()
        {
            // Copies the list so changes to the clone's ContentIds do not touch this instance; a
            // null list stays null.
            return new DiDownloadData
                   {
                       LastDateTime = LastDateTime,
                       ContentIds = ContentIds == null ? null : new List<string>(ContentIds)
                   };
        }
    }
}
