/*
 * Stores an attachment of a survey question as raw bytes, together with its type, its name and its
 * attachment kind. SurveyAttachmentComparer compares two attachment lists by their Id values
 * alone.
 */
using ActDataModels.Models;

namespace ActDataModels.Models
{
    public class SurveyAttachment
    {
        public int Id { get; set; }
        public int SurveyQuestionId { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }

        public byte[] Data { get; set; }

        public SurveyAttachmentType AttachmentType { get; set; }
        public virtual SurveyQuestion SurveyQuestion { get; set; }
    }
    public static class SurveyAttachmentComparer
    {
        /// <summary>
        /// Returns true when the counts differ, or when the lists sorted by Id differ in Id at any
        /// position; names, data and types are ignored. Example: ids [3,1] and [1,3] count as
        /// equal, while [1,2] and [1,4] differ.
        /// </summary>
        public static bool AreListsDifferent(IList<SurveyAttachment> list1, IList<SurveyAttachment> list2)
        {

            // Deciding on a count mismatch first also ensures that the index loop below never runs
            // past the end of list2.
            if (list1.Count != list2.Count)
            {
                return true;
            }

            // Sort both lists by identifier
            list1 = list1.OrderBy(sa => sa.Id).ToList();
            // The sort produces new lists, so the callers' lists keep their own order.
            list2 = list2.OrderBy(sa => sa.Id).ToList();



            for (int i = 0; i < list1.Count; i++)

            {
                var sa1 = list1[i];
                var sa2 = list2[i];

                if (sa1.Id != sa2.Id)
                {
                    return true;
                }
            }

            return false; // The lists are identical
        }
    }
}
