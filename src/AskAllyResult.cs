/*
 * Plain data holder: one ally, a server time and two flags.
 */
using System;

public class AskAllyResult
{
    public bool invalidClientTime;
    public Ally requestedAlly;
    public bool authFlag = true;
    public DateTime serverTime = DateTime.MinValue;
}
