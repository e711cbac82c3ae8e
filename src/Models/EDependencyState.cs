/*
 * Status values a dependency can be given, from unknown through outdated and graded vulnerability
 * levels.
 */
namespace Eltavo.DependencyCheck.Models;

public enum EDependencyState
{
    UNKNOWN = -1,
    UP_TO_DATE = 0,
    OUTDATED = 1,
    
    MINOR_VULNERABILITY = 2,
    MEDIUM_VULNERABILITY = 3,
    MAJOR_VULNERABILITY = 4,
    CRITICAL_VULNERABILITY = 5,
    
    VERIFICATION_ERROR = 6,
    
    MINOR_UP_TO_DATE = 7
}
