/*
 * Carries the address, contact fields and member list for a new household as one immutable,
 * value-compared record.
 */
using System.Collections.Generic;
using PantryDeskCore.Models;
using PantryDeskCore.Security;

namespace PantryDeskCore.Services;

public sealed record NewHouseholdRequest(
    string Address1,
    string Unit,
    string City,
    string State,
    string Zip,
    string Phone,
    string Email,
    IReadOnlyList<HouseholdMember> Members);
