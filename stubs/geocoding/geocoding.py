# Stand-in for two outside geocoding services used by PantryDeskCore.Services.GeocodingService:
#   - Geoapify address autocomplete: GET https://api.geoapify.com/v1/geocode/autocomplete
#     ?text=&limit=&apiKey=&filter=circle:lon,lat,meters|countrycode:us&bias=proximity:lon,lat
#   - US Census one-line geocoder: GET https://geocoding.geo.census.gov/geocoder/locations/onelineaddress
#     ?address=&benchmark=&format=json
# Both answer from addresses.csv beside this file. Served by ../tls_front.py (started by ../start.sh).
import csv
import json
import math
import os
import re

_CSV = os.path.join(os.path.dirname(os.path.abspath(__file__)), "addresses.csv")

# Long forms folded to the short forms used in the CSV, so "West Main Avenue" finds "W Main Ave".
_ABBREVIATIONS = {
    "north": "n", "south": "s", "east": "e", "west": "w",
    "street": "st", "avenue": "ave", "av": "ave", "road": "rd", "boulevard": "blvd", "drive": "dr",
    "lane": "ln", "court": "ct", "place": "pl", "highway": "hwy", "parkway": "pkwy",
}
# Words of a Census one-line address that name the country.
_COUNTRY_WORDS = {"usa", "us", "united", "states", "of", "america"}

_STATE_NAMES = {"WA": "Washington"}


def _tokens(text):
    words = re.split(r"[^a-z0-9]+", (text or "").lower())
    return [_ABBREVIATIONS.get(w, w) for w in words if w]


def _load():
    rows = []
    with open(_CSV, newline="", encoding="utf-8") as f:
        for r in csv.DictReader(f):
            r["lat"] = float(r["lat"])
            r["lon"] = float(r["lon"])
            r["line1"] = f"{r['housenumber']} {r['street']}"
            r["line1_tokens"] = _tokens(r["line1"])
            r["all_tokens"] = _tokens(f"{r['line1']} {r['city']} {r['state']} {r['zip']}")
            rows.append(r)
    return rows


_ROWS = _load()


def _meters_between(lon1, lat1, lon2, lat2):
    p1, p2 = math.radians(lat1), math.radians(lat2)
    dp, dl = p2 - p1, math.radians(lon2 - lon1)
    a = math.sin(dp / 2) ** 2 + math.cos(p1) * math.cos(p2) * math.sin(dl / 2) ** 2
    return 2 * 6371008.8 * math.asin(math.sqrt(a))


def _floats(text, count):
    try:
        values = [float(v) for v in text.split(",")]
    except ValueError:
        return None
    return values if len(values) == count else None


def _matches_typed_text(row, query_tokens):
    # The typed text, possibly cut off mid-word, appears in the address; or each typed word
    # starts some word of the address.
    if not query_tokens:
        return False
    joined = " " + " ".join(row["all_tokens"])
    if (" " + " ".join(query_tokens)) in joined:
        return True
    return all(any(t.startswith(q) for t in row["all_tokens"]) for q in query_tokens)


def _geoapify(query):
    api_key = query.get("apiKey", "").strip()
    if not api_key:
        return 401, {"statusCode": 401, "error": "Unauthorized", "message": "Invalid apiKey"}
    text = query.get("text", "")
    try:
        limit = max(1, min(int(query.get("limit", "5")), 20))
    except ValueError:
        limit = 5

    found = [r for r in _ROWS if _matches_typed_text(r, _tokens(text))]

    flt = query.get("filter", "")
    if flt.startswith("circle:"):
        circle = _floats(flt[len("circle:"):], 3)
        if circle is None:
            return 400, {"statusCode": 400, "error": "Bad Request", "message": "Invalid filter"}
        lon, lat, radius = circle
        found = [r for r in found if _meters_between(lon, lat, r["lon"], r["lat"]) <= radius]
    elif flt.startswith("countrycode:"):
        codes = flt[len("countrycode:"):].lower().split(",")
        found = [r for r in found if "us" in codes]

    bias = query.get("bias", "")
    if bias.startswith("proximity:"):
        point = _floats(bias[len("proximity:"):], 2)
        if point is not None:
            found.sort(key=lambda r: _meters_between(point[0], point[1], r["lon"], r["lat"]))

    features = []
    for r in found[:limit]:
        line2 = f"{r['city']}, {r['state']} {r['zip']}, United States of America"
        props = {
            "country": "United States", "country_code": "us",
            "state": _STATE_NAMES.get(r["state"], r["state"]), "state_code": r["state"],
            "city": r["city"], "postcode": r["zip"], "street": r["street"], "housenumber": r["housenumber"],
            "lon": r["lon"], "lat": r["lat"],
            "formatted": f"{r['line1']}, {line2}",
            "address_line1": r["line1"], "address_line2": line2,
            "result_type": "building",
        }
        features.append({"type": "Feature", "properties": props,
                         "geometry": {"type": "Point", "coordinates": [r["lon"], r["lat"]]}})
    return 200, {"type": "FeatureCollection", "features": features, "query": {"text": text}}


def _census_match(row, address_tokens):
    # The address starts with the row's street line; every word after it names the row's
    # city, state or zip (a zip+4's extra digits and the country are ignored).
    line = row["line1_tokens"]
    if address_tokens[:len(line)] != line:
        return False
    place = set(_tokens(f"{row['city']} {row['state']} {row['zip']}"))
    rest = address_tokens[len(line):]
    for i, t in enumerate(rest):
        if t in place or t in _COUNTRY_WORDS:
            continue
        if len(t) == 4 and t.isdigit() and i > 0 and rest[i - 1] == row["zip"]:
            continue
        return False
    return True


def _census(query):
    address = query.get("address", "")
    if not address.strip():
        return 400, {"errors": ["Address cannot be empty and cannot exceed 100 characters"], "status": "400"}
    tokens = _tokens(address)
    matches = []
    for r in _ROWS:
        if not _census_match(r, tokens):
            continue
        parts = r["street"].upper().split()
        direction = parts[0] if len(parts) > 2 and parts[0] in ("N", "S", "E", "W") else ""
        name_parts = parts[1:-1] if direction else parts[:-1]
        matches.append({
            "tigerLine": {"side": "L", "tigerLineId": ""},
            "coordinates": {"x": r["lon"], "y": r["lat"]},
            "addressComponents": {
                "zip": r["zip"], "streetName": " ".join(name_parts), "preType": "", "city": r["city"].upper(),
                "preDirection": direction, "suffixDirection": "", "fromAddress": r["housenumber"],
                "state": r["state"], "suffixType": parts[-1], "toAddress": r["housenumber"],
                "suffixQualifier": "", "preQualifier": "",
            },
            "matchedAddress": f"{r['line1'].upper()}, {r['city'].upper()}, {r['state']}, {r['zip']}",
        })
    return 200, {"result": {
        "input": {"address": {"address": address},
                  "benchmark": {"benchmarkName": query.get("benchmark", "Public_AR_Current")}},
        "addressMatches": matches,
    }}


def handle(host, method, path, query):
    """Answers one request; query maps each parameter to its first value. Returns (status, json body)."""
    if method != "GET":
        return 405, {"error": "Method Not Allowed"}
    if host == "api.geoapify.com" and path.rstrip("/") == "/v1/geocode/autocomplete":
        return _geoapify(query)
    if host == "geocoding.geo.census.gov" and path.rstrip("/") == "/geocoder/locations/onelineaddress":
        return _census(query)
    return 404, {"error": "Not Found"}
