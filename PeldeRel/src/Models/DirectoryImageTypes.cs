/*
 * Image kinds numbered 1 to 8; activity pages get three separate image slots.
 */
namespace PeldeRel.Models
{
    public enum DirectoryImageTypes
    {
        FamilyImage = 1,
        PastorImage = 2,
        PastorSignatureImage = 3,
        StaffMemberImage = 4,
        ActivityPageImage1 = 5,
        ActivityPageImage2 = 6,
        ActivityPageImage3 = 7,
        CoverImage = 8
    }
}
