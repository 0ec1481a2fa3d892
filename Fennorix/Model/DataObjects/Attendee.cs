/*
 * Holds a guest's synced fields and builds display text from them. Names are ordered by two
 * App.Settings switches, and dates are shown in the "g" format or as "" when unset. Tags is parsed
 * on every read by splitting on commas and trimming, and AddTag and RemoveTag rebuild that string.
 * AddHistory appends timestamped lines, which the History page splits on newlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// A guest of an event, one row of the synced Attendee table. Tags is a list such as
    /// "VIP, Gold, ", each name followed by ", ". Computed members are not columns.
    /// </summary>
    public class Attendee
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        public Guid EventId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string OtherNames { get; set; }
        public string Email { get; set; }
        public string Image { get; set; }
        public string Barcode { get; set; }
        public int PlusOnes { get; set; }
        public int AdmittedPlusOnes { get; set; }
        public string AdditionalInfo { get; set; }
        public string History { get; set; }
        public DateTime? Admitted { get; set; }
        public DateTime? FirstAdmitted { get; set; }
        public DateTime? Discharged { get; set; }
        public DateTime? BlockedDate { get; set; }
        public string BlockedReason { get; set; }
        public string Tags { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public bool IsGroup { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Notifications { get; set; }

        /// <summary>
        /// "Smith, John" when SearchLastName is on, else "John Smith"; other names follow the first
        /// name when ShowOtherNames is on.
        /// </summary>
        [JsonIgnore]
        public string FullName
        {
            get
            {
                var first = FirstName;
                // When App.Settings is null, neither switch applies and the plain "first last"
                // form is used.
                if (App.Settings != null && App.Settings.IsEnabled("ShowOtherNames") && !string.IsNullOrWhiteSpace(OtherNames))
                    first = $"{FirstName} {OtherNames}";

                // Example: FirstName "John", OtherNames "Paul", LastName "Smith" with both
                // switches on gives "Smith, John Paul".
                if (App.Settings != null && App.Settings.IsEnabled("SearchLastName") && !string.IsNullOrWhiteSpace(LastName))
                    return $"{LastName}, {first}".Trim();

                // Trim drops the stray space when one part is missing; for example, a null
                // LastName gives "John".
                return $"{first} {LastName}".Trim();
            }
        }

        [JsonIgnore]
        public string AdmittedInfo => Admitted?.ToString("g") ?? string.Empty;

        [JsonIgnore]
        public string DischargedInfo => Discharged?.ToString("g") ?? string.Empty;

        [JsonIgnore]
        public string BlockedInfo => BlockedDate?.ToString("g") ?? string.Empty;

        /// <summary>
        /// Blocked status depends only on the date; BlockedReason is not checked.
        /// </summary>
        [JsonIgnore]
        public bool IsBlocked => BlockedDate != null;

        /// <summary>
        /// The line shown under a scan result: tags, plus ones and notes when present.
        /// </summary>
        [JsonIgnore]
        public string GuestDetail
        {
            get
            {
                // Example: Tags "VIP, Gold, ", PlusOnes 2 and AdditionalInfo "Table 4" give "VIP,
                // Gold\n+2\nTable 4". Blank parts are skipped, so a guest with none of them gives
                // "".
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(TagsListFormatted))
                    parts.Add(TagsListFormatted);
                if (PlusOnes > 0)
                    parts.Add($"+{PlusOnes}");
                if (!string.IsNullOrWhiteSpace(AdditionalInfo))
                    parts.Add(AdditionalInfo);
                return string.Join("\n", parts);
            }
        }

        /// <summary>
        /// Split drops empty pieces and Where drops whitespace-only ones, so "VIP, , Gold, " yields
        /// VIP and Gold. The result is worked out again on each enumeration.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> StringTagsList =>
            (Tags ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);

        /// <summary>
        /// Never empty: a guest without tags has the one tag "{empty}".
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Tag> TagsList
        {
            get
            {
                // These new Tag objects keep Index 0 and both switches off.
                var tags = StringTagsList.Select(x => new Tag { Name = x }).ToList();
                return tags.Count > 0 ? tags : new List<Tag> { new Tag { Name = "{empty}" } };
            }
        }

        [JsonIgnore]
        public string TagsListFormatted => string.Join(", ", StringTagsList);

        [JsonIgnore]
        public string AdditionalInfoFormatted => AdditionalInfo ?? string.Empty;

        public void AddHistory(string entry)
        {
            // Each entry becomes one line ending in "\n". An entry containing its own newline
            // would appear as several lines on the History page.
            History = (History ?? string.Empty) + $"{DateTime.Now:g}: {entry}\n";
        }

        public void AddTag(string name)
        {
            // Names are compared after trimming, with case-sensitive equality, so "vip" is added
            // beside "VIP". name must not be null.
            if (StringTagsList.Contains(name.Trim()))
                return;
            // Example: "VIP, " with "Gold" becomes "VIP, Gold, ".
            Tags = (Tags ?? string.Empty) + name.Trim() + ", ";
        }

        public void RemoveTag(string name)
        {
            var tags = StringTagsList.Where(x => x != name.Trim()).ToList();
            // Every copy of the name is removed and the rest is rewritten in the ", "-terminated
            // form. Removing the last tag sets Tags to null, not "".
            Tags = tags.Count == 0 ? null : string.Join(", ", tags) + ", ";
        }
    }
}
