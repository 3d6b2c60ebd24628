#!/usr/bin/perl
# Writes geoip-data.mmdb (then gzip it): a tiny country database in the DB-IP layout the plug-in
# reads, for the analytics tests. 203.0.113.0/24 is NZ, 198.51.100.0/24 is DE.
# Needs Debian's libmaxmind-db-writer-perl.
use strict; use warnings;
use MaxMind::DB::Writer::Tree;
my $tree = MaxMind::DB::Writer::Tree->new(
    ip_version => 6, record_size => 24, database_type => 'DBIP-Country-Lite',
    languages => ['en'], description => { en => 'analytics test data' },
    remove_reserved_networks => 0, map_key_type_callback => sub { $_[0] eq 'country' ? 'map' : 'utf8_string' });
$tree->insert_network('203.0.113.0/24', { country => { iso_code => 'NZ' } });
$tree->insert_network('198.51.100.0/24', { country => { iso_code => 'DE' } });
open my $fh, '>:raw', 'geoip-data.mmdb' or die; $tree->write_tree($fh); close $fh;
