/*
 * Groups small enums for consent, contact, account, business and appointment states.
 */
namespace NorvoVan.Core;

public enum ConsentState{Unknown,Granted,Denied}
public enum ContactMethodKind{Email,Phone}
public enum AccountKind{Business,Individual}
public enum BusinessStructure{SoleTrader,LimitedCompany,Partnership,Other}
/// <summary>
/// Explicit values 0 to 4 keep each stored number fixed even if the members are reordered.
/// </summary>
public enum BusinessStyle{TradeFieldService=0,AppointmentBased=1,FreelancerConsultant=2,GeneralService=3,Other=4}
public enum AppointmentStatus{Tentative,Booked,Completed,Cancelled,NoShow}
public enum DepartmentState{Ready,Disabled}
