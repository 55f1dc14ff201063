# Makes the warehouse server's common tables for the online DocumentFinished:
# <documentsFolder>/Tables/Остатки.db and ТранспортныеУпаковки.db (SQLite). Usage: python3 common-tables.py <documentsFolder>
import os, sqlite3, sys

tables = os.path.join(sys.argv[1], "Tables")
os.makedirs(tables, exist_ok=True)
for name, columns, rows in [
    ("Остатки", "DocumentId, ИдТранспортнойУпаковки, Марка",
     [("finished-2", "U1", "M1"), ("finished-2", "U1", "M2"), ("other", "U2", "M4"), ("other", "U3", "M5")]),
    ("ТранспортныеУпаковки", "DocumentId, ИдТранспортнойУпаковки",
     [("finished-2", "U1"), ("other", "U3")]),
]:
    path = os.path.join(tables, name + ".db")
    if os.path.exists(path):
        os.remove(path)
    db = sqlite3.connect(path)
    db.execute(f"CREATE TABLE {name} ({columns})")
    db.executemany(f"INSERT INTO {name} VALUES ({', '.join('?' * len(rows[0]))})", rows)
    db.commit()
    db.close()
    print(path, len(rows), "rows")
