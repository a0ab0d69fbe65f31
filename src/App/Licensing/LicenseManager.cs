/*
 * Declares the enums that name outcomes for license status, access decisions, license-key checks
 * and activation attempts, each as a fixed set of cases.
 */
namespace App.Licensing;

public enum LicenseStatus { Valid, Invalid, Disabled, NotActivated, TrialExpired, NetworkError, ServerError, BadResponse }
public enum AccessDecision { Allow, Block }
public enum LicenseKeyValidation { Valid, Missing, Malformed, BadSignature, WrongMachine, WrongProduct, Expired }
public enum ActivationResult { Success, InvalidCode, SeatLimit, Disabled, TrialExpired, NetworkError, ServerError, BadResponse }
