/*
 * Describes a patient registered on a device and derives a display age, an age-and-gender tag and
 * a one-line summary from the stored fields.
 */
namespace ResonanceCloudBridge.Entities;
public class Patients 
{
    public string Guid { get; set; } = null!;
    public string DeviceId { get; set; } = null!;
    public string? StudentId { get; set; }
    public string? Firstname { get; set; }
    public string? Lastname { get; set; }
    public string? HomeroomTeacher { get; set; }
    public DateTime? Birthdate { get; set; } //Only Date, not datetime!
    public string? Gender { get; set; }

    // Navigation property
    public virtual Devices Device { get; set; } = null!;
    public string? Age
    {
        get { 

            var today = DateTime.Today;
            // With no Birthdate the year difference is zero, so Age returns an empty string; a
            // birth year nine years back gives 9, lowered to 8 while this year's birthday is still
            // ahead.
            var age = (today.Year - (Birthdate?.Year ?? today.Year));
            // Check if the birthday has not occurred yet this year
            if (Birthdate?.Date > today.AddYears(-age)) age--;
            // For zero or negative age answer is always empty
            if (age <= 0) return "";

            return $"{age}";
        }
    }
    public string? AgeAndGender
    {
        get
        {
            // Either part alone is enough to produce the brackets, e.g. Age "9" and Gender "x"
            // give "(9x)", Age "" and Gender "x" give "(x)"; both empty gives an empty string.
            if(!String.IsNullOrEmpty(Age) || !String.IsNullOrEmpty(Gender)) {
                return $"({Age}{Gender})";
            }
            else
                return "";
        }
    }
    // Reverse navigation collection
    public virtual ICollection<Exams> Exams { get; set; } = new List<Exams>();

    public override string ToString() {
        // Optional parts carry their own leading separator, so an absent teacher or student id
        // adds nothing, and a null Birthdate prints as nothing.
        var teacher = !string.IsNullOrEmpty(HomeroomTeacher) ? " - Homeroom teacher: " + HomeroomTeacher : "";
        var student = !string.IsNullOrEmpty(StudentId) ? " - [" + StudentId + "]": "";
        return $"{Lastname} {Firstname} {AgeAndGender} {Birthdate?.ToString("dd/MM/yyyy")}{student}{teacher}";
    }
}
