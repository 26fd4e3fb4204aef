#!/usr/bin/env python3
"""Bank API stand-in for mideVel: one small HTTP server on 127.0.0.1 serving the Astro, Bank of
Cyprus and Hellenic endpoints that Global.cs calls (the Utilities rows and PSD2_Banks.URL hold
their addresses). Not the banks' APIs: it answers from a data file of clients, tokens,
subscriptions, accounts and transactions (dated in days before today), issues and checks tokens,
and filters by the dates and the count in the request.

Usage: bank_api.py <port> <data file>
"""
import datetime
import hashlib
import hmac
import json
import sys
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

UNAUTHORIZED = "This server could not verify that you are authorized to access the URL"
REVOKED = "Consent for this account was revoked. Click to renew it."
NO_SUBSCRIPTION = "Status active but subscription not available"

DATA = {}


def today():
    return datetime.datetime.now()


def tran_date(t):
    return today().replace(hour=10, minute=30, second=0, microsecond=0) - datetime.timedelta(days=t["days_ago"])


def sign(bank, expiry):
    return hmac.new(DATA["token_secret"].encode(), ("%s-%d" % (bank, expiry)).encode(), hashlib.sha256).hexdigest()[:32]


# A token carries its bank and expiry, signed with the data file's token_secret, so one the
# stand-in did not issue, or one past its expiry, is refused, and tokens outlive a restart.
def issue(bank, lifetime):
    expiry = int(time.time() + lifetime)
    return "%s-%d-%s" % (bank, expiry, sign(bank, expiry))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("bank_api: " + (fmt % args) + "\n")

    def reply(self, code, body, reason=None):
        data = (body if isinstance(body, str) else json.dumps(body)).encode("utf-8")
        self.send_response(code, reason)
        self.send_header("Content-Type", "application/json" if not isinstance(body, str) else "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def authorized(self, bank):
        auth = self.headers.get("Authorization", "")
        token = auth[7:] if auth.startswith("Bearer ") else ""
        if bank == "hellenic":
            grant = DATA["hellenic"]["tokens"].get(token)
            return grant
        parts = token.split("-")
        return (len(parts) == 3 and parts[0] == bank and parts[1].isdigit() and int(parts[1]) > time.time()
                and hmac.compare_digest(parts[2], sign(bank, int(parts[1]))))

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        length = int(self.headers.get("Content-Length", 0))
        form = dict(urllib.parse.parse_qsl(self.rfile.read(length).decode("utf-8")))
        if url.path == "/astro/oauth2/token":
            bank = DATA["astro"]
            grant = bank["refresh_tokens"].get(form.get("refresh_token"))
            if form.get("grant_type") != "refresh_token" or grant is None or grant["client_id"] != form.get("client_id"):
                return self.reply(400, {"error": "invalid_grant"})
            return self.reply(200, {"token_type": "Bearer", "access_token": issue("astro", bank["token_lifetime"]),
                                    "expires_in": bank["token_lifetime"], "refresh_token": form["refresh_token"],
                                    "refresh_token_expires_in": grant["expires_in"], "scope": form.get("scope", ""),
                                    "consented_on": str(int(time.time()))})
        if url.path == "/boc/oauth2/token":
            bank = DATA["boc"]
            if form.get("grant_type") != "client_credentials" or bank["clients"].get(form.get("client_id")) != form.get("client_secret"):
                return self.reply(401, {"error": "invalid_client"})
            return self.reply(200, {"token_type": "Bearer", "access_token": issue("boc", bank["token_lifetime"]),
                                    "expires_in": bank["token_lifetime"], "scope": form.get("scope", ""),
                                    "consented_on": str(int(time.time()))})
        self.reply(404, {"error": "not found"})

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        parts = [urllib.parse.unquote(p) for p in url.path.strip("/").split("/")]
        bank = parts[0]
        if bank not in ("astro", "boc", "hellenic") or len(parts) < 3:
            return self.reply(404, {"error": "not found"})
        if not self.authorized(bank):
            return self.reply(401, UNAUTHORIZED, "Unauthorized")
        getattr(self, bank)(parts[2:], query)

    def astro(self, parts, query):
        account = DATA["astro"]["accounts"].get(parts[0])
        history = len(parts) > 1
        if account is None:
            return self.reply(404, {"ErrorCode": "2001", "ErrorDescription": "Account not found"})
        if account["status"] == "unknown_error":
            return self.reply(500, {"ErrorCode": "2200", "ErrorDescription": "Unknown Error"})
        if account["status"] == "inactive":
            return self.reply(403, {"ErrorCode": "2401", "ErrorDescription": "Status not active"})
        if account["status"] == "revoked":
            return self.reply(403, {"ErrorCode": "2303" if history else "2402", "ErrorDescription": "No consent"})
        if not history:
            return self.reply(200, {"AccountCommon": {"AccountNumber": parts[0], "BookBalance": account["balance"],
                                                      "Currency": account["currency"], "IBAN": account.get("iban", "")}})
        start = datetime.datetime.strptime(query["fromDate"], "%d/%m/%Y")
        end = datetime.datetime.strptime(query["toDate"], "%d/%m/%Y") + datetime.timedelta(days=1)
        self.reply(200, [{"ChequeNumber": t.get("reference", ""), "PostedDate": tran_date(t).strftime("%Y-%m-%d"),
                          "ValueDate": tran_date(t).strftime("%Y-%m-%d"), "TransactionAmount": abs(t["amount"]),
                          "TransactionType": "DEBIT" if t["amount"] < 0 else "CREDIT",
                          "TransactionDescription1": t["description"], "TransactionDescription2": t.get("details", "")}
                         for t in account["transactions"] if start <= tran_date(t) < end])

    def boc(self, parts, query):
        bank = DATA["boc"]
        if bank["clients"].get(query.get("client_id")) != query.get("client_secret"):
            return self.reply(401, UNAUTHORIZED, "Unauthorized")
        subscription = bank["subscriptions"].get(self.headers.get("subscriptionId", ""))
        if subscription is None or subscription["status"] == "expired":
            return self.reply(403, {"error": "Status not active"})
        if subscription["status"] == "revoked":
            return self.reply(403, {"error": NO_SUBSCRIPTION}, NO_SUBSCRIPTION)
        if parts[0] == "accounts" and len(parts) == 1:
            return self.reply(200, [{"bankId": "BCYPCY2N", "accountId": a, "accountName": bank["accounts"][a]["name"],
                                     "iban": bank["accounts"][a]["iban"], "currency": bank["accounts"][a]["currency"],
                                     "balances": [{"amount": bank["accounts"][a]["balance"], "balanceType": "CLBD"}]}
                                    for a in subscription["accounts"]])
        if parts[1] not in subscription["accounts"]:
            return self.reply(400, {"error": "Account not in subscription"})
        account = bank["accounts"][parts[1]]
        start = datetime.datetime.strptime(query["startDate"], "%d/%m/%Y")
        end = datetime.datetime.strptime(query["endDate"], "%d/%m/%Y") + datetime.timedelta(days=1)
        lines = sorted([t for t in account["transactions"] if start <= tran_date(t) < end], key=lambda t: t["days_ago"])
        self.reply(200, {"account": {"accountId": parts[1], "iban": account["iban"], "currency": account["currency"]},
                         "transaction": [{"id": t["reference"], "dcInd": "D" if t["amount"] < 0 else "C",
                                          "transactionAmount": {"amount": abs(t["amount"]), "currency": account["currency"]},
                                          "description": t["description"], "postingDate": tran_date(t).strftime("%d/%m/%Y"),
                                          "valueDate": tran_date(t).strftime("%d/%m/%Y")}
                                         for t in lines[:int(query.get("maxCount", len(lines)))]]})

    def hellenic(self, parts, query):
        bank = DATA["hellenic"]
        grant = bank["tokens"][self.headers["Authorization"][7:]]
        if grant["consent"] == "revoked":
            return self.reply(403, {"errors": REVOKED}, REVOKED)
        if len(parts) == 1:
            return self.reply(200, {"payload": {"subscriberName": grant.get("subscriber", ""), "numberOfRecords": str(len(grant["accounts"])),
                                                "accounts": [{"accountNumber": a, "iban": bank["accounts"][a]["iban"],
                                                              "accountName": bank["accounts"][a]["name"],
                                                              "accountCurrentBalance": bank["accounts"][a]["balance"],
                                                              "accountAvailableBalance": bank["accounts"][a]["balance"],
                                                              "accountCurrencyCodes": bank["accounts"][a]["currency"]}
                                                             for a in grant["accounts"]]}, "errors": None})
        if parts[1] not in grant["accounts"]:
            return self.reply(400, {"errors": "Account not in consent"})
        account = bank["accounts"][parts[1]]
        start = datetime.datetime.strptime(query["fromDate"], "%Y%m%d%H%M")
        end = datetime.datetime.strptime(query["toDate"], "%Y%m%d%H%M")
        lines = [t for t in account["transactions"] if start <= tran_date(t) <= end]
        self.reply(200, {"payload": {"accountNumber": parts[1], "currentBalance": str(account["balance"]),
                                     "numberOfRecords": str(len(lines)),
                                     "transactions": [{"transactionNumber": t["reference"], "sequenceNumber": str(t.get("sequence", 1)),
                                                       "actualDateTime": tran_date(t).strftime("%Y%m%d%H%M"),
                                                       "transactionValueDate": tran_date(t).strftime("%Y%m%d"),
                                                       "transactionAmount": t["amount"], "paymentNotes": t["description"]}
                                                      for t in lines]}, "errors": None})


if __name__ == "__main__":
    with open(sys.argv[2]) as f:
        DATA = json.load(f)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("bank_api listening on 127.0.0.1:" + sys.argv[1], flush=True)
    server.serve_forever()
