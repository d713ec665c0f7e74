/// <summary>
/// Personal data fields available for filling, numbered zero through nine without gaps.
/// </summary>
public enum FillField
{
    Name = 0,
    Surname = 1,
    Father = 2,
    Mother = 3,
    BirthPlace = 4,
    BirthDate = 5,
    NationalId = 6,
    PassportNumber = 7,
    IssueDate = 8,
    ExpiryDate = 9,
}
