/*
 * A named string value tagged with a culture and a type.
 */
using System;

namespace ElvaDex.Mobile.Patient.Models
{
  public class Resource
  {
    public string Name { get; set; }

    public string Value { get; set; }

    public string Culture { get; set; }

    public string Type { get; set; }
  }
}
