/*
 * Bundles a household with its member list and service-event history into one record.
 */
using System.Collections.Generic;
using PantryDeskCore.Models;
using PantryDeskCore.Data;

namespace PantryDeskCore.Services
{
    public sealed record HouseholdProfileData(
        Household Household,
        IReadOnlyList<HouseholdMember> Members,
        IReadOnlyList<ServiceEvent> ServiceHistory
    );

}
