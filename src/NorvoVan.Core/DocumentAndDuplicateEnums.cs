/*
 * Enumerates document kinds, duplicate-match confidence levels and the decisions for handling
 * duplicates.
 */
namespace NorvoVan.Core;

public enum DocumentKind { Quote, Invoice, CreditNote }
public enum DuplicateConfidence { ExactDuplicate, LikelyDuplicate, PossibleDuplicate, NotDuplicate }
public enum DuplicateDecision { NeedsReview, MergeIntoExisting, ImportSeparately, Skip }
