/*
 * Carries fields read from an identity card, with validity flags. ToString joins them into one
 * line that ends in a newline and leaves IsNameValid out.
 */
namespace HardwareAccess.Domain
{
    public class IdentityCardData
    {
        public string FamilyName { get; set; }
        public string OtherNames { get; set; }
        public bool IsNameValid { get; set; }
        public string IdentityNumber { get; set; }
        public bool IsIdentityNumberValid { get; set; }
        public string CardSeries { get; set; }
        public string CardNumber { get; set; }

        public override string ToString()
        {
            return $"Nume: {FamilyName} {OtherNames}, CNP: {IdentityNumber}, Valid: {IsIdentityNumberValid}, CI: {CardSeries} {CardNumber}\n";
        }
    }
}
