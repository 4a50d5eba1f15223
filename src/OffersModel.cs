/*
 * Holds the JSON "offers" array as a list of Offer objects.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public class OffersModel
{
  [JsonProperty("offers")]
  public List<Offer> Offers = new List<Offer>();

  public OffersModel()
  {
  }
}
