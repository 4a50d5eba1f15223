/*
 * Holds the outcome of a billing connection attempt, failed by default.
 */
using UnityEngine;


public class UM_BillingConnectionResult {
	public bool isSuccess = false;
	public string message;

	public UM_BillingConnectionResult() {}
}
