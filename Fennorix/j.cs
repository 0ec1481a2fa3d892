namespace Fennorix
{
    /// <summary>
    /// The guest card written to NFC media. Its JSON names are Attendee's, so a card reads back
    /// as an Attendee.
    /// </summary>
    public class j<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public j(T1 kind, T2 firstName, T3 lastName, T4 otherNames, T5 email, T6 additionalInfo, T7 tags, T8 barcode)
        {
            Kind = kind;
            FirstName = firstName;
            LastName = lastName;
            OtherNames = otherNames;
            Email = email;
            AdditionalInfo = additionalInfo;
            Tags = tags;
            Barcode = barcode;
        }

        public T1 Kind { get; }
        public T2 FirstName { get; }
        public T3 LastName { get; }
        public T4 OtherNames { get; }
        public T5 Email { get; }
        public T6 AdditionalInfo { get; }
        public T7 Tags { get; }
        public T8 Barcode { get; }
    }
}
