#!/usr/bin/env python3
"""Stand-in for the packing machine that fills the shared storage: writes the meta XML and the
package files (OPC packages, as TricPackageCompressor makes them) for the README's launcher runs.

  share.py data SHARE            ISTA-DATA 4.50.10 (DIAGNOSE_DATA): ISTA/testdata/readme.txt
  share.py delta SHARE INSTALL   ISTA-DATA 4.50.11 (DIAGNOSE_DATA_DELTA) and, in INSTALL/SQLiteDBs,
                                 the 4.50.10 database it updates
  share.py swi SHARE INSTALL     ISTA-SWI 4.50.10 (SWI_DATA): an InstallDescription that copies
                                 ecu/new.bin and deletes ecu/old.bin (placed in INSTALL)
  share.py system SHARE VERSION  ISTA-SYSTEM (SYSTEM) of that version: ISTA-SYSTEM_VERSION.msi
  share.py launcher SHARE        the launcher's setup IXVIVAN_ISPI_ISTA-LAUNCHER_1.2.0.0.msi
"""
import hashlib, os, sqlite3, sys, zipfile

NS = "http://www.ixvivan.com/ista/v2"
TYPES = ('<?xml version="1.0" encoding="utf-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
         '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml" />'
         '<Default Extension="{0}" ContentType="text/xml" /></Types>')


def package(path, parts):
    with zipfile.ZipFile(path, "w") as zip:
        zip.writestr("[Content_Types].xml", TYPES.replace('<Default Extension="{0}" ContentType="text/xml" />', "".join(
            '<Default Extension="%s" ContentType="text/xml" />' % e for e in sorted({p.rsplit(".", 1)[1] for p in parts}))))
        for name, data in parts.items():
            zip.writestr(name, data)


def meta(share, name, kind, file_name, version):
    major, minor, patch = version.split(".")
    with open(os.path.join(share, "IXVIVAN_ISPI_ISTA-META_%s-%s.xml" % (name, version)), "w") as xml:
        xml.write('<istaPackageGroup xmlns="%s" validFrom="2024-01-01T00:00:00" majorVersion="%s" minorVersion="%s" patchVersion="%s">'
                  '<istaPackage packageName="%s" majorVersion="%s" minorVersion="%s" patchVersion="%s" revision="0" isRequired="true">'
                  '<packageType>%s</packageType><fileName>%s</fileName><targetSize>1024</targetSize></istaPackage></istaPackageGroup>'
                  % (NS, major, minor, patch, name, major, minor, patch, kind, file_name))


def stream_database(path, version, rows, delta_info=()):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with sqlite3.connect(path) as db:
        db.execute("CREATE TABLE RG_VERSION_STREAMDATAPRIMITIVE (VERSION TEXT, LANGUAGE TEXT, CREATIONDATE DATETIME)")
        db.execute("CREATE TABLE STREAMDATAPRIMITIVE (ID INTEGER, DATA TEXT)")
        db.execute("CREATE TABLE DELTA_INFO (WSI_ID INTEGER, TABLE_NAME TEXT, COLUMN_NAME TEXT, STATE TEXT)")
        db.execute("INSERT INTO RG_VERSION_STREAMDATAPRIMITIVE VALUES (?, 'DEDE', '2024-01-01 00:00:00')", (version,))
        db.executemany("INSERT INTO STREAMDATAPRIMITIVE VALUES (?, ?)", rows)
        db.executemany("INSERT INTO DELTA_INFO VALUES (?, 'STREAMDATAPRIMITIVE_DEDE', 'ID', ?)", delta_info)


def main(kind, share, *rest):
    if kind == "data":
        package(os.path.join(share, "ISTA-DATA_4.50.10.istapkg"), {"ISTA/testdata/readme.txt": "diagnosis data 4.50.10\n"})
        meta(share, "ISTA-DATA", "DIAGNOSE_DATA", "ISTA-DATA_4.50.10.istapkg", "4.50.10")
    elif kind == "delta":
        stream_database(os.path.join(rest[0], "SQLiteDBs", "STREAMDATAPRIMITIVE_DEDE.sqlite"), "4.50.10", [(1, "old"), (2, "kept")])
        delta = os.path.join(share, "delta.sqlite")
        stream_database(delta, "4.50.11", [(1, "new"), (3, "added")], [(1, "CHANGED"), (3, "NEW")])
        with open(delta, "rb") as db:
            package(os.path.join(share, "ISTA-DATA-DELTA_4.50.11.istapkg"), {"ISTA/SQLiteDeltaDBs/STREAMDATAPRIMITIVE_DEDE_Delta.sqlite": db.read()})
        os.remove(delta)
        meta(share, "ISTA-DATA", "DIAGNOSE_DATA_DELTA", "ISTA-DATA-DELTA_4.50.11.istapkg", "4.50.11")
    elif kind == "swi":
        old = os.path.join(rest[0], "PSdZ", "data_swi", "ecu", "old.bin")
        os.makedirs(os.path.dirname(old), exist_ok=True)
        open(old, "w").write("old flash data\n")
        new = b"flash data 4.50.10\n"
        description = ('<InstallDescription><VersionInfo><Version>4.50.10</Version><Type>update</Type><Description>4.50.10</Description></VersionInfo>'
                       '<PackagesInfo><Packages><Package Name="pdx-bundle"><Directories /><Files>'
                       '<File Operation="copy" Source="files/new.bin" Target="ecu/new.bin" Checksum="%s" />'
                       '<File Operation="delete" Target="ecu/old.bin" /></Files></Package></Packages></PackagesInfo></InstallDescription>'
                       % hashlib.md5(new).hexdigest())
        package(os.path.join(share, "ISTA-SWI_4.50.10.istapkg"), {"InstallDescription.xml": description, "files/new.bin": new})
        meta(share, "ISTA-SWI", "SWI_DATA", "ISTA-SWI_4.50.10.istapkg", "4.50.10")
    elif kind == "system":
        open(os.path.join(share, "ISTA-SYSTEM_%s.msi" % rest[0]), "w").write("installer package %s\n" % rest[0])
        meta(share, "ISTA-SYSTEM", "SYSTEM", "ISTA-SYSTEM_%s.msi" % rest[0], rest[0])
    elif kind == "launcher":
        open(os.path.join(share, "IXVIVAN_ISPI_ISTA-LAUNCHER_1.2.0.0.msi"), "w").write("launcher setup 1.2.0.0\n")


if __name__ == "__main__":
    main(*sys.argv[1:])
