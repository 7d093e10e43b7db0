/*
 * Reports a row write as disabled, committed, or attempted without a definite result.
 */
namespace EvlaVo.Services.Data;

public enum RowWriteDisposition
{
    Disabled,
    Committed,
    AttemptedAmbiguous,
}
